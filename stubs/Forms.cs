// Stand-in for the outside Netis.Core library (namespace Netis.Core.Forms): the base forms of the
// LanTalk windows, the tab order manager and the kept window state. Only the called members.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Netis.Core.Helpers;
using Netis.Core.Services;
using Netis.Core.Validators;

namespace Netis.Core.Forms
{
    /// <summary>
    /// Base form: calls SetupKbhAndTabOrder when loading. Esc closes the form while HandleEscKey is
    /// set, Enter presses the AcceptButton while HandleEnterKey is set; with no global keyboard hook
    /// here, both run through the form's own key handling.
    /// </summary>
    public class BaseForm : Form
    {
        protected KeyboardService keyboardService = KeyboardService.Instance;
        protected TabOrderManager tabOrderManager;

        protected bool HandleEscKey { get; set; }
        protected bool HandleEnterKey { get; set; }

        protected virtual void SetupKbhAndTabOrder()
        {
        }

        protected override void OnLoad(EventArgs e)
        {
            SetupKbhAndTabOrder();
            base.OnLoad(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (HandleKey(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected void KeyIntercepted(object sender, KeyEventArgs e)
        {
            if (ContainsFocus)
                e.Handled = HandleKey(e.KeyData);
        }

        private bool HandleKey(Keys keyData)
        {
            if (HandleEscKey && keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            if (HandleEnterKey && keyData == Keys.Enter && AcceptButton != null)
            {
                AcceptButton.PerformClick();
                return true;
            }
            return false;
        }

        protected void SuspendDrawing()
        {
            SuspendLayout();
        }

        protected void ResumeDrawing()
        {
            ResumeLayout(true);
            Refresh();
        }
    }

    public class BaseValidatorForm : BaseForm
    {
        protected FieldValidator validator;

        protected virtual void AddValidators()
        {
        }
    }

    /// <summary>
    /// Renumbers the TabIndex of a control's children, and of theirs, by position.
    /// </summary>
    public class TabOrderManager
    {
        public enum TabScheme
        {
            AcrossFirst
        }

        private readonly Control container;

        public TabOrderManager(Control container)
        {
            this.container = container;
        }

        public void SetTabOrder(TabScheme scheme)
        {
            SetTabOrder(container);
        }

        private static void SetTabOrder(Control parent)
        {
            int index = 0;
            foreach (Control c in parent.Controls.Cast<Control>().OrderBy(c => c.Top).ThenBy(c => c.Left).ToList())
            {
                c.TabIndex = index++;
                SetTabOrder(c);
            }
        }
    }

    /// <summary>
    /// Keeps a form's position, size and maximized state in the settings (section FormState) between
    /// runs: restored when the form loads, stored when it closes.
    /// </summary>
    public class PersistFormState
    {
        private const string Section = "FormState";
        private Form parent;

        public Form Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                parent.Load += OnLoad;
                parent.FormClosing += OnClosing;
            }
        }

        private void OnLoad(object sender, EventArgs e)
        {
            SettingService settings = SettingService.Instance;
            int width = settings.GetSetting(parent.Name + ".Width", 0, Section);
            if (width <= 0)
                return;
            parent.StartPosition = FormStartPosition.Manual;
            parent.Bounds = new Rectangle(settings.GetSetting(parent.Name + ".Left", parent.Left, Section),
                settings.GetSetting(parent.Name + ".Top", parent.Top, Section), width,
                settings.GetSetting(parent.Name + ".Height", parent.Height, Section));
            if (settings.GetSetting(parent.Name + ".Maximized", false, Section))
                parent.WindowState = FormWindowState.Maximized;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            SettingService settings = SettingService.Instance;
            Rectangle bounds = parent.WindowState == FormWindowState.Normal ? parent.Bounds : parent.RestoreBounds;
            settings.SetSetting(parent.Name + ".Left", bounds.Left, Section);
            settings.SetSetting(parent.Name + ".Top", bounds.Top, Section);
            settings.SetSetting(parent.Name + ".Width", bounds.Width, Section);
            settings.SetSetting(parent.Name + ".Height", bounds.Height, Section);
            settings.SetSetting(parent.Name + ".Maximized", parent.WindowState == FormWindowState.Maximized, Section);
            settings.SaveSettingsToFile();
        }
    }
}
