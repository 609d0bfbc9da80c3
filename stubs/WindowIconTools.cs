// Stand-in for the outside WindowIconTools that MainWindow uses for the taskbar's progress,
// with only the members it calls. It hands on to WPF's TaskbarItemInfo on the main window.
using System.Windows;
using System.Windows.Shell;

namespace QuaraRex
{
  public enum TaskbarProgressBarState
  {
    NoProgress,
    Normal
  }

  public static class WindowIconTools
  {
    public static void SetProgressState(TaskbarProgressBarState state)
    {
      TaskbarItem().ProgressState = state == TaskbarProgressBarState.Normal ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
    }

    public static void SetProgressValue(ulong completed, ulong total)
    {
      TaskbarItem().ProgressValue = (double)completed / total;
    }

    private static TaskbarItemInfo TaskbarItem()
    {
      var window = Application.Current.MainWindow;
      return window.TaskbarItemInfo ??= new TaskbarItemInfo();
    }
  }
}
