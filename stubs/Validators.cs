// Stand-in for the outside Netis.Core library (namespace Netis.Core.Validators): field validation
// that enables the dependency controls (the Ok buttons) only while every field is valid.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Netis.Core.Helpers;

namespace Netis.Core.Validators
{
    public enum ValidatorDisplay
    {
        NoIconShowTooltip,
        MessageBox
    }

    public enum ValidatorExpectedField
    {
        Alphanumeric,
        NotEmpty
    }

    public class FieldValidator
    {
        public class Validator
        {
            public bool Required;
            public bool Trim;
            public ValidatorDisplay Display;
            public Control Control;
            public string Caption;
            public ValidatorExpectedField Expected;
            public string Message;

            public bool IsValid
            {
                get
                {
                    string text = Trim ? Control.Text.Trim() : Control.Text;
                    if (text.Length == 0)
                        return !Required;
                    return Expected != ValidatorExpectedField.Alphanumeric || Regex.IsMatch(text, @"^[\p{L}\p{Nd}]+$");
                }
            }
        }

        public class Validators : Dictionary<string, Validator>
        {
            public void Add(string name, bool required, bool trim, ValidatorDisplay display, Control control,
                string caption, ValidatorExpectedField expected, string message)
            {
                Add(name, new Validator { Required = required, Trim = trim, Display = display, Control = control,
                    Caption = caption, Expected = expected, Message = message });
            }
        }

        private readonly ToolTip toolTip = new ToolTip();
        private bool enabled;

        public Validators ValidatorCollection { get; } = new Validators();
        public List<Control> DependencyCollection { get; } = new List<Control>();

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value && !enabled)
                {
                    foreach (Validator v in ValidatorCollection.Values)
                    {
                        Validator current = v;
                        v.Control.TextChanged += (s, e) => Validate(current);
                        v.Control.Leave += (s, e) => Report(current);
                    }
                }
                enabled = value;
                Validate(null);
            }
        }

        private void Validate(Validator changed)
        {
            bool valid = !enabled || ValidatorCollection.Values.All(v => v.IsValid);
            foreach (Control c in DependencyCollection)
                c.Enabled = valid;
            if (changed != null && changed.Display == ValidatorDisplay.NoIconShowTooltip)
                toolTip.SetToolTip(changed.Control, changed.IsValid ? null : changed.Caption + ": " + changed.Message);
        }

        private void Report(Validator v)
        {
            if (enabled && v.Display == ValidatorDisplay.MessageBox && v.Control.Text.Length > 0 && !v.IsValid)
                MessageBox.Show(v.Caption + ": " + v.Message, CoreCommon.CommonDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
