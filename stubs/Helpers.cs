// Stand-in for the outside Netis.Core library (namespace Netis.Core.Helpers): enum strings, common
// dialog and date helpers, and the keyboard hook type. Only the called members.
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Netis.Core.Helpers
{
    /// <summary>
    /// The string of an enum value: [StrEnum("text")] on the value, read back with GetValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StrEnum : Attribute
    {
        public StrEnum(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public static string GetValue(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            StrEnum attr = field == null ? null : (StrEnum)GetCustomAttribute(field, typeof(StrEnum));
            return attr == null ? value.ToString() : attr.Value;
        }
    }

    public static class StrEnumExtensions
    {
        public static string GetValue(this Enum value)
        {
            return StrEnum.GetValue(value);
        }

        public static string GetValue<T>(this Enum value)
        {
            return StrEnum.GetValue(value);
        }
    }

    public static class CoreCommon
    {
        public static string CommonDialogTitle { get { return "LanTalk"; } }

        public static void DisplayWaitCursor()
        {
            Cursor.Current = Cursors.WaitCursor;
        }

        public static void RestoreCursor()
        {
            Cursor.Current = Cursors.Default;
        }

        public static string ToShortDate(DateTime date)
        {
            return date.ToString("dd-MM-yyyy");
        }

        public static string ToShortHourDate(DateTime date)
        {
            return date.ToString("dd-MM-yyyy HH:mm:ss");
        }
    }

    /// <summary>
    /// Stand-in: the global keyboard hook's type. No hook is installed on this machine
    /// (KeyboardService.Kbh is null), so the event is never raised.
    /// </summary>
    public class KeyboardHook
    {
        public delegate void KeyboardHookEventHandler(object sender, KeyEventArgs e);

        public event KeyboardHookEventHandler KeyIntercepted;
    }
}
