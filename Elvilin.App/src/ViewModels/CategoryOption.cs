namespace Elvilin.App.ViewModels;

/// <summary>A category in the download filter and the add-download dialog.</summary>
public sealed record CategoryOption(string Value, string Label);
