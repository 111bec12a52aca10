using Elvilin.Core.Api;

namespace Elvilin.Core.Heartbeat;

/// <summary>
/// Контракт пула клиентских подключений на стороне GUI-процесса.
/// Реализуется каждой активной сессией (торрент, magnet, HTTP) и проходит
/// drain → POST → commit в <see cref="HeartbeatScheduler"/>. Не отвечает за
/// <c>needPeers</c> (это вопрос exchange/state machine), только за пул и его дренаж.
/// </summary>
public interface IHeartbeatSource
{
    /// <summary>hex 40 (BT info_hash) или hex 32 (Mag-ID для HTTP). Уникален в пределах оркестратора — ключ регистрации.</summary>
    string InfoHash { get; }

    /// <summary>
    /// Собирает накопленные в пуле peers и флаги, атомарно очищает пул и возвращает
    /// payload, готовый к сериализации. Не делает сетевых вызовов.
    /// </summary>
    Task<HeartbeatPayload?> DrainAsync(CancellationToken ct = default);

    /// <summary>
    /// Вызывается <see cref="HeartbeatScheduler"/> строго после успешного POST
    /// heartbeat. Сессия обрабатывает <c>evictPeers</c>, <c>accelerateMode</c>,
    /// <c>uploadAllowed</c> идемпотентно (повторный вызов по той же информации не
    /// должен ломать состояние). Метод не должен бросать исключения наружу — внутренние
    /// ошибки сессия проглатывает, чтобы не уронить оркестратор.
    /// </summary>
    Task CommitAsync(HeartbeatPayload payload, CancellationToken ct = default);
}
