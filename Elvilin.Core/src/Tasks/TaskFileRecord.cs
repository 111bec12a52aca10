/*
 * Describes one file of a task by its index, path and length.
 */
namespace Elvilin.Core.Tasks;

public sealed record TaskFileRecord
{
    public required int Idx { get; init; }
    public required string Path { get; init; }
    public required long Length { get; init; }
}
