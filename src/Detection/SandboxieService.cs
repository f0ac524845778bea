/*
 * Resolves which Sandboxie box a process runs in and lists the process ids of a box. At
 * construction it looks for an install folder among three fixed Program Files locations, then
 * tries to load SbieDll.dll from it and bind SbieApi_QueryProcess as a delegate. GetBoxName uses
 * that delegate when it is bound. If the delegate is absent or throws, it falls back to running
 * Start.exe with /listpids for the two named boxes and checking membership. Dispose clears the
 * delegate before freeing the library, so later GetBoxName calls take the fallback path.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using RokAccountNotes.Services;

namespace RokAccountNotes.Detection;

public interface ISandboxieService : IDisposable
{
    string? GetBoxName(int processId);
    IReadOnlySet<int> GetBoxProcessIds(string boxName);
    bool IsAvailable { get; }
}

public sealed class SandboxieService : ISandboxieService
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int QueryProcessDelegate(nint processId, StringBuilder boxName,
        StringBuilder? imageName, StringBuilder? sidString, nint sessionId);

    private readonly ILogService _log;
    private readonly string? _home;
    private nint _library;
    private QueryProcessDelegate? _queryProcess;

    public SandboxieService(ILogService log)
    {
        _log = log;
        _home = DiscoverHome();
        InitializeApi();
    }

    /// <summary>
    /// Reports available when the DLL was bound, or when Start.exe exists even though DLL loading
    /// failed.
    /// </summary>
    public bool IsAvailable => _queryProcess is not null ||
        (_home is not null && File.Exists(Path.Combine(_home, "Start.exe")));

    public string? GetBoxName(int processId)
    {
        if (_queryProcess is not null)
        {
            try
            {
                // The box name buffer holds 34 characters. A non-zero return gives null without
                // trying the fallback; only an exception falls through to it.
                var builder = new StringBuilder(34);
                return _queryProcess(processId, builder, null, null, IntPtr.Zero) == 0 ? builder.ToString() : null;
            }
            catch (Exception ex)
            {
                _log.Error($"Sandboxie DLL query failed for PID {processId}.", ex);
            }
        }

        // The fallback may launch Start.exe twice per call, each waiting up to 3 seconds. A PID
        // found in neither box returns null, which the detector treats as slot 1.
        var slot1 = GetBoxProcessIds("Big_MoMa");
        if (slot1.Contains(processId))
        {
            return "Big_MoMa";
        }

        var slot2 = GetBoxProcessIds("Little_Moma");
        return slot2.Contains(processId) ? "Little_Moma" : null;
    }

    public IReadOnlySet<int> GetBoxProcessIds(string boxName)
    {
        var result = new HashSet<int>();
        if (_home is null)
        {
            return result;
        }

        var executable = Path.Combine(_home, "Start.exe");
        if (!File.Exists(executable))
        {
            return result;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add($"/box:{boxName}");
            startInfo.ArgumentList.Add("/listpids");
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return result;
            }

            // Output is read to the end before waiting, so the child process is not blocked on a
            // full pipe.
            var output = process.StandardOutput.ReadToEnd();
            // On a 3000 ms timeout the process is killed and an empty set is returned.
            if (!process.WaitForExit(3000))
            {
                try { process.Kill(); } catch { }
                return result;
            }

            // The first non-empty line is skipped. Each remaining line that parses as an integer
            // becomes a process id, and other lines are ignored.
            foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                if (int.TryParse(line.Trim(), out var id))
                {
                    result.Add(id);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Sandboxie process list failed for box {boxName}.", ex);
        }

        return result;
    }

    private void InitializeApi()
    {
        if (_home is null)
        {
            return;
        }

        try
        {
            var path = Path.Combine(_home, "SbieDll.dll");
            if (!File.Exists(path))
            {
                return;
            }

            // The handle is kept so Dispose can free the library.
            _library = NativeLibrary.Load(path);
            var export = NativeLibrary.GetExport(_library, "SbieApi_QueryProcess");
            _queryProcess = Marshal.GetDelegateForFunctionPointer<QueryProcessDelegate>(export);
        }
        catch (Exception ex)
        {
            _log.Error("Sandboxie DLL could not be initialized; using the CLI fallback.", ex);
        }
    }

    /// <summary>
    /// Picks the first candidate folder containing either SbieDll.dll or Start.exe, or null when
    /// none does.
    /// </summary>
    private static string? DiscoverHome() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sandboxie-Plus"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Sandboxie-Plus"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sandboxie")
    }.FirstOrDefault(x => File.Exists(Path.Combine(x, "SbieDll.dll")) || File.Exists(Path.Combine(x, "Start.exe")));

    public void Dispose()
    {
        _queryProcess = null;
        if (_library != IntPtr.Zero)
        {
            NativeLibrary.Free(_library);
            _library = IntPtr.Zero;
        }
    }
}
