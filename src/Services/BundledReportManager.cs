/*
 * Installs and launches the bundled Report Manager only for a single-file build with no
 * ROK_NOTES_CONFIG_DIR set; otherwise it returns null and does nothing. The manager is embedded as
 * a resource. It is copied into memory, and the whole byte array goes to
 * ManagerInstallation.Ensure before ManagerInstallation.Start. The caller gets the installation's
 * Notice, which may itself be null.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using RoKInstallation;

namespace RokAccountNotes.Services;

public static class BundledReportManager
{
    // Installs and starts the bundled Report Manager when running as a single-file build
    // without a custom configuration directory.
    public static string? Ensure()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ROK_NOTES_CONFIG_DIR")) ||
                !IsSingleFileApplication())
        {
            return null;
        }
        // A single-file build without the embedded resource throws here instead of returning null,
        // so the missing payload fails loudly.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RoK.ReportManager") ??
                throw new IOException("The bundled Report Manager is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var result = ManagerInstallation.Ensure(memory.ToArray());
        ManagerInstallation.Start();
        return result.Notice;
    }

	[UnconditionalSuppressMessage("SingleFile", "IL3000", Justification = "The empty assembly location is intentionally used to detect a single-file bundle. No file path is read from it; multi-file developer builds must skip installation.")]
	private static bool IsSingleFileApplication()
	{
		return string.IsNullOrEmpty(Assembly.GetExecutingAssembly().Location);
	}
}
