using System.Windows.Forms;

namespace LanTalk.Client
{
    /// <summary>
    /// The client's pop-up notifier window; MainFrm only creates it.
    /// </summary>
    public class TaskbarNotifier : Form
    {
        public enum TaskbarNotifierType
        {
            LeftRight
        }

        public TaskbarNotifier(TaskbarNotifierType type)
        {
        }
    }
}
