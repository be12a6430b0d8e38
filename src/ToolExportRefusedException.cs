using System;

namespace HydroStudio;

/// <summary>
/// Thrown when a quick tool's inputs cannot be carried into a project draft; the message tells
/// the user which editor to use instead.
/// </summary>
internal sealed class ToolExportRefusedException : Exception
{
    public ToolExportRefusedException(string message) : base(message) { }
}
