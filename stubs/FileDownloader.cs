// Stand-in for the outside FileDownloader that MainWindow uses, with only the members it calls.
// The download itself is handed on to WebClient, whose events come back on the thread that started it.
using System;
using System.ComponentModel;
using System.Net;

namespace QuaraRex
{
  public class FileDownloader
  {
    public class DownloadProgress
    {
      public long BytesReceived { get; set; }
      public long TotalBytesToReceive { get; set; }
      public int ProgressPercentage { get; set; }
    }

    public event EventHandler<DownloadProgress>? DownloadProgressChanged;
    public event AsyncCompletedEventHandler? DownloadFileCompleted;

    public void DownloadFileAsync(string address, string fileName, object userToken)
    {
      var webClient = new WebClient();
      webClient.DownloadProgressChanged += (sender, e) => DownloadProgressChanged?.Invoke(this, new DownloadProgress
      {
        BytesReceived = e.BytesReceived,
        TotalBytesToReceive = e.TotalBytesToReceive,
        ProgressPercentage = e.ProgressPercentage
      });
      webClient.DownloadFileCompleted += (sender, e) =>
      {
        webClient.Dispose();
        DownloadFileCompleted?.Invoke(this, e);
      };
      webClient.DownloadFileAsync(new Uri(address), fileName, userToken);
    }
  }
}
