/*
 * Shows one conversation in a read-only text box and keeps in memory every line added since the
 * last archive. LogMessage appends each line to both the box and the pending list. SaveToArchive
 * splits the pending lines by calendar day, puts each group after that day's archived lines,
 * rewrites the file and then empties the list. ReadArchive turns an archive file back into lines,
 * and SaveToFile exports the box's text as it stands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

using Netis.Core.Helpers;
using WeifenLuo.WinFormsUI.Docking;

namespace LanTalk.Client
{
    /// <summary>
    /// A conversation tab. What it shows since the last archive is written to the session folder as
    /// title.dd-MM-yyyy.xml, added to what that day's file already holds.
    /// </summary>
    public class MessageDockContent : DockContent
    {
        /// <summary>
        /// One line of a conversation, as shown and as archived.
        /// </summary>
        internal class ChatLine
        {
            public DateTime Time;
            public string From;
            public string To;
            public string Text;

            public override string ToString()
            {
                string head = "[" + Time.ToString("HH:mm:ss") + "] ";
                // A line with no sender is a status line, e.g. "[14:05:09] Connected"; otherwise
                // it reads "[14:05:09] user1 -> All: hello".
                return string.IsNullOrEmpty(From) ? head + Text : head + From + " -> " + To + ": " + Text;
            }
        }

        private readonly string title;
        private readonly List<ChatLine> unsaved = new List<ChatLine>();
        private RichTextBox rtbMessages;

        public MessageDockContent(string title)
        {
            InitializeComponent();

            this.title = title;
            Text = title;
        }

        public void LogMessage(string text)
        {
            LogMessage(DateTime.Now, string.Empty, string.Empty, text);
        }

        public void LogMessage(DateTime time, string from, string to, string text)
        {
            ChatLine line = new ChatLine { Time = time, From = from, To = to, Text = text };
            unsaved.Add(line);
            rtbMessages.AppendText(line + Environment.NewLine);
        }

        public void SaveToArchive()
        {
            // The folder is joined by plain concatenation, so the session path must end with a
            // directory separator.
            string folder = MainFrm.Instance.SessionPath;
            Directory.CreateDirectory(folder);
            // Pending lines that cross midnight go into two files, one per date.
            foreach (IGrouping<DateTime, ChatLine> day in unsaved.GroupBy(l => l.Time.Date))
            {
                string path = folder + title + "." + CoreCommon.ToShortDate(day.Key) + ".xml";
                // The whole file is rewritten: old entries first, then the day's new ones. Times
                // use the sortable "s" pattern, which DateTime.Parse reads back, and a null sender
                // or receiver is stored as an empty attribute.
                new XElement("Messages", ReadArchive(path).Concat(day).Select(l => new XElement("Message",
                    new XAttribute("time", l.Time.ToString("s")), new XAttribute("from", l.From ?? string.Empty),
                    new XAttribute("to", l.To ?? string.Empty), l.Text))).Save(path);
            }
            // Cleared after all days are written, so the next call saves only newer lines.
            unsaved.Clear();
        }

        public void SaveToFile()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.FileName = title + ".txt";
                dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    File.WriteAllText(dlg.FileName, rtbMessages.Text);
            }
        }

        internal static IEnumerable<ChatLine> ReadArchive(string path)
        {
            if (!File.Exists(path))
                return Enumerable.Empty<ChatLine>();
            // The list is built at once, so the result no longer depends on the file when
            // SaveToArchive overwrites it.
            return XDocument.Load(path).Root.Elements("Message").Select(m => new ChatLine
            {
                Time = DateTime.Parse((string)m.Attribute("time")),
                From = (string)m.Attribute("from"),
                To = (string)m.Attribute("to"),
                Text = m.Value
            }).ToList();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.rtbMessages = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // rtbMessages
            // 
            this.rtbMessages.BackColor = System.Drawing.SystemColors.Window;
            this.rtbMessages.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtbMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rtbMessages.Name = "rtbMessages";
            this.rtbMessages.ReadOnly = true;
            this.rtbMessages.TabIndex = 0;
            this.rtbMessages.Text = "";
            // 
            // MessageDockContent
            // 
            this.ClientSize = new System.Drawing.Size(460, 400);
            this.Controls.Add(this.rtbMessages);
            this.Name = "MessageDockContent";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
