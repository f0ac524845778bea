/*
 * Treats the command-line arguments as a dispatch table: the first matching flag pattern runs one
 * headless job and then shuts down without building the workspace. The jobs are the screenshot
 * scan workers, a buff import into a saved account, a settings load/save round trip, a march
 * report, preview rendering and an internal smoke test; each sets an exit code or writes a result
 * or error file for the process that launched it. A dashboard preview flag opens a standalone
 * dashboard window that keeps its own placement file. With no matching flag, a named mutex per
 * profile makes a second launch ask the running instance to show itself. The first instance then
 * loads settings, builds the ApplicationController and starts background update checks, and OnExit
 * tears these down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using RokAccountNotes.Views;

namespace RokAccountNotes;

public partial class App : Application
{
 /// <summary>
 /// Created with initial ownership only on the normal startup path, so it stays null in every
 /// worker, preview and test mode.
 /// </summary>
 private Mutex? _singleInstance;
 private ProfileActivation? _activation;
 /// <summary>
 /// Remembers an activation request that arrives before _controller exists, so startup can still
 /// show the window once the controller is ready.
 /// </summary>
 private bool _activationRequested;
 private ApplicationController? _controller;
 private WebsiteAuthenticationService? _previewAuthentication;
 /// <summary>
 /// Cancelled in OnExit to stop the daily update loop started at the end of normal startup.
 /// </summary>
 private readonly CancellationTokenSource _updateChecks = new();

 protected override async void OnStartup(StartupEventArgs e)
 {
  base.OnStartup(e);
  ApplicationWindowIcon.Register();

  // List patterns match an exact argument count, so a call with an extra or missing argument skips
  // this branch and falls through to the later checks.
  if (e.Args is ["--material-scan-worker", var materialInput, var materialOutput])
  {
   await MaterialScreenshotScanner.RunWorkerAsync(materialInput, materialOutput);
   Shutdown();
   return;
  }

  if (e.Args is ["--troop-scan-worker", var troopInput, var troopOutput])
  {
   await TroopScreenshotScanner.RunWorkerAsync(troopInput, troopOutput);
   Shutdown();
   return;
  }

  // Needs the output path plus at least one screenshot path; every argument after the output is
  // passed to Scan as an input.
  if (e.Args.Length >= 3 && e.Args[0] == "--buff-scan-worker")
  {
   var buffOutput = e.Args[1];
   try
   {
    var modules = BuffScreenshotScanner.Scan(e.Args.Skip(2));
    await File.WriteAllTextAsync(buffOutput, JsonSerializer.Serialize(modules, new JsonSerializerOptions { WriteIndented = true }));
    Environment.ExitCode = 0;
   }
   catch (Exception ex)
   {
    // The parent reads either a module list or an object with an Error property from the same
    // output file; GetBaseException reports the innermost cause rather than a wrapper's message.
    await File.WriteAllTextAsync(buffOutput, JsonSerializer.Serialize(new { Error = ex.GetBaseException().Message }));
    Environment.ExitCode = 1;
   }
   Shutdown();
   return;
  }

  // Loads the saved settings, finds the account by name ignoring case, applies the imported
  // modules to it and saves, without opening any window.
  if (e.Args is ["--buff-apply-file", var buffAccountName, var importPath, var resultPath])
  {
   try
   {
    var importLog = new LogService();
    var importSettings = new JsonSettingsService(importLog);
    await importSettings.LoadAsync();
    var account = importSettings.Current.Accounts.FirstOrDefault(item => string.Equals(item.AccountName, buffAccountName, StringComparison.OrdinalIgnoreCase))
     ?? throw new InvalidOperationException("Account '" + buffAccountName + "' was not found.");
    var importText = await File.ReadAllTextAsync(importPath);
    var modules = JsonSerializer.Deserialize<List<ScannedBuffModule>>(importText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
     ?? throw new InvalidOperationException("The buff import file is empty.");
    // The backup is taken before Apply changes the account, so the earlier configuration can be
    // restored; the name has one-second resolution, so two imports in the same second produce the
    // same backup path.
    Directory.CreateDirectory(Path.Combine(importSettings.ConfigurationDirectory, "recovery"));
    var backupPath = Path.Combine(importSettings.ConfigurationDirectory, "recovery", $"config.before-buff-import-{DateTime.Now:yyyyMMdd-HHmmss}.json");
    await importSettings.BackupAsync(backupPath, CancellationToken.None);
    var summary = BuffImportService.Apply(account, modules, DateTimeOffset.UtcNow);
    // Only sync-linked accounts get a draft; it replaces any earlier draft for the same SyncId and
    // holds the whole serialized account document. RokId keeps digits only, so "12 345-678"
    // becomes "12345678".
    if (!string.IsNullOrWhiteSpace(account.SyncId))
    {
     importSettings.Current.AccountSyncDrafts[account.SyncId] = new AccountSyncDraft
     {
      WebsiteConnectionId = account.WebsiteConnectionId,
      OwnerRokId = account.SyncOwnerRokId,
      Kind = account.SyncKind,
      RokId = new string(account.RokId.Where(char.IsDigit).ToArray()),
      Name = account.AccountName,
      Version = account.SyncVersion,
      DocumentJson = JsonSerializer.Serialize(NotesAccountDocument.FromAccount(account)),
      UpdatedAtUtc = DateTimeOffset.UtcNow
     };
    }
    // Saved after both the account change and the draft, so one save persists them together.
    await importSettings.SaveAsync(CancellationToken.None);
    await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(new { summary.Updated, summary.HeadlinesAdded, summary.Rejected, BackupPath = backupPath }));
    Environment.ExitCode = 0;
   }
   catch (Exception ex)
   {
    await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(new { Error = ex.GetBaseException().Message }));
    Environment.ExitCode = 1;
   }
   Shutdown();
   return;
  }

  if (e.Args is ["--armament-scan-worker", var armamentFirst, var armamentSecond, var armamentThird])
  {
   await ArmamentScreenshotScanner.RunWorkerAsync(armamentFirst, armamentSecond, armamentThird);
   Shutdown();
   return;
  }

  if (e.Args is ["--equipment-scan-worker", var equipmentFirst, var equipmentSecond, var equipmentThird, .. var equipmentRest])
  {
   await EquipmentScreenshotScanner.RunWorkerAsync(equipmentFirst, equipmentSecond, equipmentThird, equipmentRest);
   Shutdown();
   return;
  }

  if (e.Args is ["--commander-skill-scan-worker", var skillInput, var skillOutput, var skillText] && int.TryParse(skillText, out var skillIndex))
  {
   await CommanderScreenshotScanner.RunSkillWorkerAsync(skillInput, skillOutput, skillIndex);
   Shutdown();
   return;
  }

  if (e.Args is ["--commander-museum-scan-worker", var museumInput, var museumOutput])
  {
   await CommanderScreenshotScanner.RunMuseumWorkerAsync(museumInput, museumOutput);
   Shutdown();
   return;
  }

  if (e.Args is ["--commander-talent-scan-worker", var talentInput, var talentOutput])
  {
   await CommanderScreenshotScanner.RunTalentWorkerAsync(talentInput, talentOutput);
   Shutdown();
   return;
  }

  // Runs the dashboard against a separately constructed settings service; window placement goes to
  // its own JSON file next to the configuration rather than into the main settings.
  if (e.Args is ["--dashboard-preview"])
  {
   var previewLog = new LogService();
   try
   {
    previewLog.Info("Dashboard preview startup requested.");
    var previewSettings = new JsonSettingsService(previewLog);
    await previewSettings.LoadAsync();
    previewLog.Info("Dashboard preview settings loaded.");
    var placementPath = Path.Combine(previewSettings.ConfigurationDirectory, "dashboard-preview-placement.json");
    try
    {
     // A missing file, a null result or a read error leaves the placement that came with the
     // loaded settings.
     if (File.Exists(placementPath))
      previewSettings.Current.General.DashboardPlacement = JsonSerializer.Deserialize<DashboardWindowPlacement>(File.ReadAllText(placementPath)) ?? previewSettings.Current.General.DashboardPlacement;
    }
    catch (Exception loadError)
    {
     previewLog.Error("Dashboard preview placement could not be loaded.", loadError);
    }
    // Kept in a field because the window outlives OnStartup, and OnExit disposes it.
    _previewAuthentication = new WebsiteAuthenticationService(previewSettings);
    await _previewAuthentication.TrySavedLoginsAsync(previewSettings.Current.General.WebsiteLogins, CancellationToken.None);
    var previewWindow = new DashboardWindow(
     new NotesDataStore(previewSettings, _previewAuthentication),
     _ => { },
     () =>
     {
      try
      {
       // Writing to a .tmp file and then moving it over the target means an interrupted write
       // leaves the previous placement file intact.
       var temporaryPath = placementPath + ".tmp";
       File.WriteAllText(temporaryPath, JsonSerializer.Serialize(previewSettings.Current.General.DashboardPlacement));
       File.Move(temporaryPath, placementPath, true);
      }
      catch (Exception saveError)
      {
       previewLog.Error("Dashboard preview placement could not be saved.", saveError);
      }
     });
    MainWindow = previewWindow;
    // Closing the preview window ends the process.
    ShutdownMode = ShutdownMode.OnMainWindowClose;
    previewWindow.Show();
    previewLog.Info("Dashboard preview shown.");
   }
   catch (Exception ex)
   {
    previewLog.Error("The dashboard preview could not be started.", ex);
    ToolDialog.Show("Dashboard preview could not be started:\n" + ex.Message, "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Error);
    Shutdown();
   }
   return;
  }

  if (e.Args is ["--settings-smoke-test"])
  {
   var smokeLog = new LogService();
   try
   {
    var smokeSettings = new JsonSettingsService(smokeLog);
    var smokeLoad = await smokeSettings.LoadAsync();
    await smokeSettings.SaveAsync(CancellationToken.None);
    // Exit code 0 means a clean load and save, 2 means LoadAsync reported an error message, and 1
    // (below) means load or save threw.
    Environment.ExitCode = smokeLoad.ErrorMessage == null ? 0 : 2;
   }
   catch (Exception ex)
   {
    smokeLog.Error("Settings smoke test failed.", ex);
    Environment.ExitCode = 1;
   }
   Shutdown();
   return;
  }

  if (e.Args is ["--march-report", var marchAccountPath, var marchReportPath])
  {
   try
   {
    var marchAccount = JsonSerializer.Deserialize<AccountSettings>(await File.ReadAllTextAsync(marchAccountPath));
    // First throws when no choice label starts with "March 1:"; the catch below then writes that
    // exception's text to the report path and exits with 1.
    var choice = MarchStatsCalculator.Choices(marchAccount).First(c => c.Label.StartsWith("March 1:"));
    await File.WriteAllTextAsync(marchReportPath, JsonSerializer.Serialize(MarchStatsCalculator.Calculate(marchAccount, choice, false, true), new JsonSerializerOptions { WriteIndented = true }));
    Shutdown(0);
   }
   catch (Exception ex)
   {
    await File.WriteAllTextAsync(marchReportPath, ex.ToString());
    Shutdown(1);
   }
   return;
  }

  // The catalog mode ignores the input path.
  if (e.Args is [var previewMode, var previewInput, var previewOutput] &&
   previewMode is "--pairings-preview-test" or "--troops-preview-test" or "--equipment-preview-test" or "--march-preview-test" or "--catalog-preview-test" or "--analysis-preview-test")
  {
   try
   {
    if (previewMode == "--analysis-preview-test")
     InternalSmokeTestRunner.RenderAnalysisPreview(previewInput, previewOutput);
    else if (previewMode == "--catalog-preview-test")
     InternalSmokeTestRunner.RenderCatalogPreview(previewOutput);
    else if (previewMode == "--march-preview-test")
     InternalSmokeTestRunner.RenderMarchPreview(previewInput, previewOutput);
    else if (previewMode == "--equipment-preview-test")
     InternalSmokeTestRunner.RenderEquipmentPreview(previewInput, previewOutput);
    else if (previewMode == "--troops-preview-test")
     InternalSmokeTestRunner.RenderTroopPreview(previewInput, previewOutput);
    else
     InternalSmokeTestRunner.RenderPairingPreview(previewInput, previewOutput);
    Environment.ExitCode = 0;
   }
   catch (Exception ex)
   {
    // Errors go to a sibling file rather than the output itself, e.g. out.png produces
    // out.png.error.txt.
    await File.WriteAllTextAsync(previewOutput + ".error.txt", ex.ToString());
    Environment.ExitCode = 1;
   }
   Shutdown(Environment.ExitCode);
   return;
  }

  if (e.Args is ["--internal-smoke-test"])
  {
   try
   {
    await InternalSmokeTestRunner.RunAsync();
    Environment.ExitCode = 0;
   }
   catch (Exception ex)
   {
    Console.Error.WriteLine(ex);
    Environment.ExitCode = 1;
   }
   Shutdown(Environment.ExitCode);
   return;
  }

  // The mutex name comes from the profile directory, so there is one running instance per profile;
  // createdNew is false when another process already holds it.
  var instanceName = ProfileSession.Name(ProtectedProfile.DirectoryPath);
  _singleInstance = new Mutex(true, instanceName, out var createdNew);
  if (!createdNew)
  {
   // An autostart launch (--startup) exits silently; any other launch asks the running instance to
   // activate and shows this dialog only when that request fails.
   if (!e.Args.Contains("--startup") && !ProfileActivation.Request(ProtectedProfile.DirectoryPath))
    ToolDialog.Show("ROK Notes is already running, but that instance could not open its window. Close the existing Notes instance and start this version again.", "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Information);
   Shutdown();
   return;
  }

  // The callback can run off the UI thread, so it is marshalled to the dispatcher. If the
  // controller is not built yet, only the flag is set and startup picks it up.
  _activation = new ProfileActivation(ProtectedProfile.DirectoryPath, () =>
  {
   Dispatcher.BeginInvoke(new Action(() =>
   {
    _activationRequested = true;
    _controller?.BringToFront();
   }));
  });

  var log = new LogService();
  try
  {
   string? reportManagerPath = null;
   try
   {
    // Runs off the UI thread; a failure leaves the path null and startup continues without it.
    reportManagerPath = await Task.Run<string>(BundledReportManager.Ensure);
   }
   catch (Exception ex)
   {
    log.Error("Report Manager installation needs attention.", ex);
    ToolDialog.Show("Report Manager could not be installed or updated. Close Report Manager and restart Notes to retry. Existing settings and reports are retained.\n\n" + ex.Message, "Report Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
   }
   var settings = new JsonSettingsService(log);
   var loadResult = await settings.LoadAsync();
   var tray = new TrayIconService(log);
   if (loadResult.ErrorMessage != null)
    tray.ShowMessage("Configuration reset", loadResult.ErrorMessage, System.Windows.Forms.ToolTipIcon.Warning);
   _controller = new ApplicationController(settings, new AutostartService(log), tray, log, new WebsiteAuthenticationService(settings));
   // The workspace is shown when an activation was already requested or when StartupVisibility
   // decides so from the arguments and the start-in-tray setting.
   var started = await _controller.StartAsync(settings.IsNewInstallation, reportManagerPath, _activationRequested || StartupVisibility.ShouldShow(e.Args, settings.Current.General.StartInTray));
   // A false result from StartAsync ends startup: the controller is disposed and cleared so OnExit
   // does not dispose it again.
   if (!started)
   {
    _controller.Dispose();
    _controller = null;
    Shutdown();
    return;
   }
   // Checked again because an activation can arrive while StartAsync is awaited.
   if (_activationRequested)
    _controller.BringToFront();
   log.Info("ROK Notes started. Version " + StartupNotices.CurrentVersion + "; workspace visible: " + _controller.MainWindow.IsVisible);
   // Not awaited: the checks keep running in the background until _updateChecks is cancelled. Each
   // backup folder name uses a UTC timestamp down to ten-millionths of a second.
   new UpdateService(log, () => settings.FullBackupAsync("update-backups", "before-update-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")))
    .RunDailyChecksAsync(_controller.MainWindow, _updateChecks.Token);
  }
  catch (Exception ex)
  {
   log.Error("The application could not be started.", ex);
   ToolDialog.Show("ROK Notes could not be started:\n" + ex.Message, "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Error);
   Shutdown();
  }
 }

 protected override void OnExit(ExitEventArgs e)
 {
  // Stops incoming activation requests and the update checks before the controller they call into
  // is disposed.
  _activation?.Dispose();
  _updateChecks.Cancel();
  _controller?.Dispose();
  _previewAuthentication?.Dispose();
  // ReleaseMutex throws when this thread does not own the mutex, e.g. for a second instance where
  // createdNew was false; the empty catch lets the exit continue to Dispose.
  try
  {
   _singleInstance?.ReleaseMutex();
  }
  catch
  {
  }
  _singleInstance?.Dispose();
  base.OnExit(e);
 }
}
