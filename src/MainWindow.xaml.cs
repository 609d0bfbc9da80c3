/*
 * Acts as a launcher: once the window has rendered, it compares a locally stored version string
 * with one fetched from a remote URL. When they differ, or no version is stored, it downloads a
 * zip, replaces the application folder with the zip's contents, records the new version and starts
 * the configured executable. Control runs from Window_ContentRendered either straight to
 * StartApplication or through the asynchronous downloader, whose progress and completion handlers
 * update the window and finish the update. The later handlers rely on the path fields that
 * Window_ContentRendered sets first. A failed version check, an up-to-date version, a declined
 * update and the download's completion handler all end in StartApplication, which tries the launch
 * and then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Windows;

namespace QuaraRex
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Every path sits under the data folder in the process's current working directory. The paths
    /// stay null until Window_ContentRendered assigns them, which is why later handlers use the
    /// null-forgiving operator.
    /// </summary>
    private string? rootPath, configPath, dataPath, versionPath, updateVersionPath, zipPath, applicationFolderPath;
    /// <summary>
    /// Started just before the download begins; the progress handler divides the megabytes received
    /// by its elapsed seconds to estimate speed.
    /// </summary>
    private Stopwatch? downloadStopwatch;
    private JalretroConfigInfo configInfo;

    public MainWindow()
    {
      InitializeComponent();
    }

    private void Window_ContentRendered(object? sender, EventArgs e)
    {
      rootPath = Directory.GetCurrentDirectory();
      dataPath = Path.Combine(rootPath, "LANLERA-LITE-VR-Files");
      configPath = Path.Combine(dataPath, "config.txt");
      versionPath = Path.Combine(dataPath, "version.txt");
      updateVersionPath = Path.Combine(dataPath, "update_version.txt");
      zipPath = Path.Combine(dataPath, "Application.zip");
      applicationFolderPath = Path.Combine(dataPath, "Application");

      // The launcher's settings come from these fixed key-value pairs, and the rest of the class
      // reads them by key.
      configInfo = new JalretroConfigInfo
      (
        new Dictionary<string, string>()
        {
          { "APPLICATION_NAME", "LANLERA-LITE-VR" },
          { "DOWNLOAD_URL", "https://updates.example/lanlera-lite/update/LANLERA-LITE-VR.zip" },
          { "VERSION_URL", "https://updates.example/lanlera-lite/update/LANLERA-LITE-VR-Version.txt" },
          { "DOWNLOAD_VERSION_FILE", "true" },
          { "FILE_TO_RUN", "LANLERA-LITE-VR.exe" },
          { "FORCE_UPDATE", "true" }
        }
      );

      Title = configInfo.values["APPLICATION_NAME"] ?? "";

      TitleBlock.Text = "Checking for updates...";

      // Creates the data folder if it is absent so the version file can be downloaded into it; an
      // existing folder is left as is.
      Directory.CreateDirectory(dataPath);

      string updateVersion = "";

      // check for updates
      try
      {
        using var webClient = new WebClient();
        // With DOWNLOAD_VERSION_FILE true, the version goes through a temporary file that is read
        // and then deleted; otherwise it is fetched straight into a string.
        if(bool.Parse(configInfo.values["DOWNLOAD_VERSION_FILE"]))
        {
          webClient.DownloadFile(new Uri(configInfo.values["VERSION_URL"]), updateVersionPath);
          updateVersion = File.ReadAllText(updateVersionPath);
          File.Delete(updateVersionPath);
        }
        else
        {
          updateVersion = webClient.DownloadString(configInfo.values["VERSION_URL"]);
        }
      }
      catch (WebException exception)
      {
        // A failed check is reported and the installed copy is launched anyway, without comparing
        // versions.
        OnError(string.Format("Error when checking for update: {0}", exception));
        StartApplication();
        return;
      }

      string currentVersion = "";
      if (File.Exists(versionPath)) currentVersion = File.ReadAllText(versionPath);

      // The comparison is exact, so any difference, even in trailing whitespace or line endings,
      // counts as an update. An empty local version never matches, so a missing version file
      // always leads to an update.
      if(currentVersion == updateVersion && !string.IsNullOrEmpty(currentVersion))
      {
        TitleBlock.Text = "No updates found. Launching application.";
        StartApplication();
        return;
      }

      // Ask to update
      bool update = true; 
      // The user is asked only when an installed folder already exists and FORCE_UPDATE is false;
      // a first install or a forced update proceeds without a prompt.
      if(Directory.Exists(applicationFolderPath) && !bool.Parse(configInfo.values["FORCE_UPDATE"]))
        update = MessageBox.Show("An update was found. Update now?", "Update Found", MessageBoxButton.YesNo, MessageBoxImage.Question).Equals(MessageBoxResult.Yes);

      if(update)
      {
        if (Directory.Exists(applicationFolderPath))
        {
          TitleBlock.Text = "Updating v" + updateVersion + "...";
        }
        else
        {
          TitleBlock.Text = "Updating " + configInfo.values["APPLICATION_NAME"] + " v" + updateVersion + "...";
        }

        downloadStopwatch = new Stopwatch();
        downloadStopwatch.Start();

        var downloader = new FileDownloader();
        downloader.DownloadProgressChanged += OnDownloadProgressChanged;
        downloader.DownloadFileCompleted += OnDownloadCompleted;
        // updateVersion is given as the third argument, and the completion handler writes its
        // e.UserState to the version file.
        downloader.DownloadFileAsync(configInfo.values["DOWNLOAD_URL"], zipPath, updateVersion);
        WindowIconTools.SetProgressState(TaskbarProgressBarState.Normal);
      }
      else
      {
        StartApplication();
      }
    }

    /// <summary>
    /// Updates the loading bar and text while downloading the new application.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDownloadProgressChanged(object? sender, FileDownloader.DownloadProgress e)
    {
      // Nothing is shown during the first half second or while no bytes have arrived, since a
      // speed taken over a tiny elapsed time gives a wild estimate.
      if(downloadStopwatch!.Elapsed.TotalSeconds > 0.5 /* 0.5 to prevent first calc from being too smol */ && e.BytesReceived > 0)
      {
        // At or past the total size the text becomes a fixed message, and the method returns
        // before the progress bar is set.
        if(e.BytesReceived >= e.TotalBytesToReceive && e.TotalBytesToReceive != 0) // 100%
        {
          TitleBlock.Text = "Updating LANLERA...";
          return;
        }
        else
        {
          double bytesReceivedMbs = (double)e.BytesReceived / 1000000;
          double downloadTime = downloadStopwatch.Elapsed.TotalSeconds;
          double downloadSpeed = bytesReceivedMbs / downloadTime;
          // Megabytes here are 1,000,000 bytes. Example: 50 MB total and 10 MB received after 5 s
          // gives a speed of 2 MB/s, so the remaining 40 MB takes 20 seconds.
          double timeLeftSeconds = Math.Round(((double)e.TotalBytesToReceive / 1000000 - bytesReceivedMbs) / downloadSpeed);
          string timeLeftS;
          if(timeLeftSeconds >= 60) // minutes
          {
            // 5400 seconds gives 90 minutes, which is at least 60, so the text shows 1.5 hours,
            // rounded away from zero to 2 hours; 90 seconds becomes 1.5 minutes, shown as 2
            // minutes.
            double timeLeftMinutes = Math.Round(timeLeftSeconds / 60, MidpointRounding.AwayFromZero);
            if (timeLeftMinutes >= 60) // hours
            {
              double timeLeftHours = Math.Round(timeLeftMinutes / 60, MidpointRounding.AwayFromZero);
              timeLeftS = $"{timeLeftHours} hour{(timeLeftHours == 1 ? "" : "s")} left";
            }
            else
            {
              timeLeftS = $"{timeLeftMinutes} minute{(timeLeftMinutes == 1 ? "" : "s")} left";
            }
          }
          else // seconds
          {
            timeLeftS = $"{timeLeftSeconds} second{(timeLeftSeconds == 1 ? "" : "s")} left";
          }

          TitleBlock.Text = $"Updating LANLERA... {bytesReceivedMbs.ToString("0.0")}/{((double)e.TotalBytesToReceive / 1000000).ToString("0.0")}mb... {timeLeftS}";
        }

        // ProgressPercentage drives both the window's bar and the taskbar progress, as a value out
        // of 100.
        ProgressBar.Value = e.ProgressPercentage;
        WindowIconTools.SetProgressValue((ulong)e.ProgressPercentage, 100);
      }
    }

    private void OnDownloadCompleted(object? sender, System.ComponentModel.AsyncCompletedEventArgs e)
    {
      // A cancelled download also counts as a failure; the old folder and version file stay
      // untouched and the old copy is launched.
      if(e.Error != null || e.Cancelled)
      {
        OnError(string.Format("Error when downloading update: {0}", e.Error));
        StartApplication();
        return;
      }

      // The old folder is deleted recursively first because ExtractToDirectory throws when a file
      // it would write already exists.
      if(Directory.Exists(applicationFolderPath)) Directory.Delete(applicationFolderPath, true);
      
      ZipFile.ExtractToDirectory(zipPath, applicationFolderPath);
      File.Delete(zipPath);

      // The version is written only after extraction succeeds, so an exception during extraction
      // leaves the old version recorded and the next run tries the update again.
      File.WriteAllText(versionPath, e.UserState.ToString());

      WindowIconTools.SetProgressState(TaskbarProgressBarState.NoProgress);

      StartApplication();
    }

    [SuppressMessage("Usage", "CA1031:Do not catch general exception types", Justification = "Exceptions aren't usable.")]
    private void StartApplication()
    {
      // Both the executable's path and its working directory lie inside the application folder, so
      // relative paths used by the program resolve there.
      var p = new ProcessStartInfo(Path.Combine(applicationFolderPath!, configInfo.values["FILE_TO_RUN"]));
      p.WorkingDirectory = applicationFolderPath;
      try
      {
        Process.Start(p);
      }
      catch (Exception exception)
      {
        OnError(string.Format("Error starting application: {0}", exception));
      }
      // The window closes whether or not the launch succeeded, after any error dialog has been
      // dismissed.
      Close();
    }

    private void OnError(string message)
    {
      // Shows a modal dialog, so the caller continues only once the user dismisses it.
      MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }
}
