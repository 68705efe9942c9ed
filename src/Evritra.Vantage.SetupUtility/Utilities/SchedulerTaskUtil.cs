/*
 * Wraps the Task Scheduler library. It finds a task by name, and it registers a definition in a
 * folder, creating the folder under the root when it doesn't exist.
 */
using Microsoft.Win32.TaskScheduler;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class SchedulerTaskUtil
    {
        public static bool TaskExists(string taskName)
        {
            return TaskService.Instance.FindTask(taskName) != null;
        }

        public static void CreateTask(string folderPath, string taskName, TaskDefinition definition)
        {
            var folder = TaskService.Instance.GetFolder(folderPath) ??
                         TaskService.Instance.RootFolder.CreateFolder(folderPath);
            folder.RegisterTaskDefinition(taskName, definition);
        }
    }
}
