/*
 * Shows a modal settings dialog whose edits go into a Draft settings object, which is written to a
 * file only when Save passes its checks. The controls are filled from the passed-in settings and
 * copied back into Draft on Save. The Discord sub-dialog writes into Draft directly. While a file
 * picker is open, a helper keeps polling for it and gives it the settings form's icon.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Media;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Security;
using System.IO.Compression;
using System.Net.Sockets;
namespace CalviTec
{
    /// <summary>
    /// Polls on a UI-thread timer because ShowDialog of a file picker blocks its caller, but the
    /// picker's nested message loop still delivers the ticks. Dispose it as soon as the picker
    /// closes to stop the polling.
    /// </summary>
    internal sealed class FileDialogIcon : IDisposable
    {
        private readonly Form owner;
        private delegate bool Callback(IntPtr window,IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool EnumWindows(Callback callback,IntPtr parameter);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window,uint command);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr window,StringBuilder text,int count);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window,uint message,IntPtr parameter,IntPtr value);
        private readonly Timer timer=new Timer();
        public FileDialogIcon(Form parent)
        {
            owner=parent;
            timer.Interval=100;
            timer.Tick+=delegate{if(owner.IsDisposed||owner.Icon==null)return;
                EnumWindows(delegate(IntPtr window,IntPtr unused){uint process;GetWindowThreadProcessId(window,out process);
                    // Only windows of this process whose owner (GW_OWNER, 4) is the settings form
                    // go further. Every other window is skipped by returning true, which keeps the
                    // enumeration going.
                    if(process!=(uint)Process.GetCurrentProcess().Id||GetWindow(window,4)!=owner.Handle)return true;
                    StringBuilder name=new StringBuilder(64);GetClassName(window,name,name.Capacity);
                    // Class #32770 is the standard dialog class. WM_SETICON (0x80) is sent twice,
                    // with 0 for the small icon and 1 for the big icon. Because this repeats on
                    // every tick, a dialog that appears later still gets the icon.
                    if(name.ToString()=="#32770"){SendMessage(window,0x0080,IntPtr.Zero,owner.Icon.Handle);SendMessage(window,0x0080,new IntPtr(1),owner.Icon.Handle);}
                    return true;},IntPtr.Zero);};
            timer.Start();
        }
        public void Dispose(){timer.Stop();timer.Dispose();}
    }

    /// <summary>
    /// Callers read Draft after DialogResult is OK. Cancel closes the form through the Cancel
    /// button's DialogResult without touching the file.
    /// </summary>
    internal sealed class MonitorSettingsForm : Form
    {
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
        internal readonly Settings Draft;
        private readonly TextBox path=new TextBox(),hook=new TextBox();private readonly CheckBox delays=new CheckBox(),recovery=new CheckBox(),title=new CheckBox(),alerts=new CheckBox();
        private readonly ComboBox placement=new ComboBox();private readonly string ini;
        /// <summary>
        /// When active is true, the executable path is read-only and Browse is disabled. Every
        /// other option stays editable.
        /// </summary>
        internal MonitorSettingsForm(Settings current,string file,bool active)
        {
            Draft=current.OptionsCopy();ini=file;delays.AutoSize=recovery.AutoSize=title.AutoSize=alerts.AutoSize=true;
            Text="Settings";
            Size=new Size(780,690);MinimumSize=new Size(680,600);BackColor=Color.FromArgb(17,22,32);ForeColor=Color.White;Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
            // GetHicon creates an icon handle that must be freed with DestroyIcon. Icon.FromHandle
            // does not take ownership of it, so the icon is cloned first and stays usable after
            // the handle is destroyed.
            using(Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("CalviTec.Logo.png"))
                if(icon!=null)using(Bitmap bitmap=new Bitmap(icon)){IntPtr handle=bitmap.GetHicon();try{Icon=(Icon)Icon.FromHandle(handle).Clone();}finally{DestroyIcon(handle);}}
            // Rows are filled in Add order: connection (210 px), game windows (140 px),
            // notifications (the remaining space), then the 48 px button bar. Reordering the Group
            // calls therefore moves whole sections.
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=4,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,210));root.RowStyles.Add(new RowStyle(SizeType.Absolute,140));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));Controls.Add(root);
            FlowLayoutPanel connection=Group("Connection && recovery",root);
            connection.Controls.Add(new Label{Text="Game client executable (L2.exe)",AutoSize=true});
            FlowLayoutPanel browseRow=new FlowLayoutPanel{AutoSize=true,WrapContents=false};
            path.Width=540;path.Text=current.ClientPath;path.ReadOnly=active;
            Button browseL2=new Button{Text="Browse...",AutoSize=true,Enabled=!active};
            // The picker only lists files named L2.exe. The icon helper lives exactly as long as
            // the picker is shown.
            browseL2.Click+=delegate{using(OpenFileDialog picker=new OpenFileDialog{Filter="Lineage II client|L2.exe",InitialDirectory=MainForm.BrowseDirectory(AppDomain.CurrentDomain.BaseDirectory)})using(new FileDialogIcon(this))if(picker.ShowDialog(this)==DialogResult.OK)path.Text=picker.FileName;};
            browseRow.Controls.Add(path);browseRow.Controls.Add(browseL2);connection.Controls.Add(browseRow);
            delays.Text="Enable login / reconnect delays";delays.Checked=current.EnableLoginDelays;connection.Controls.Add(delays);
            recovery.Text="Wait for connection recovery (TCP checks; no ICMP)";recovery.Checked=current.ConnectionRecovery;connection.Controls.Add(recovery);
            connection.Controls.Add(new Label{Text="Unknown connectivity pauses launches too. Existing clients stay open.\nL2.exe path can be changed while Monitor is OFF.",AutoSize=true});
            FlowLayoutPanel windows=Group("Game windows",root);title.Text="Character name in L2 window title";title.Checked=current.CharacterWindowTitle;windows.Controls.Add(title);
            // Item order must match the PlacementMode values, because the index is cast to and
            // from the enum. For example, index 1 becomes CenterOnce on save.
            windows.Controls.Add(new Label{Text="Window placement",AutoSize=true,Margin=new Padding(3,10,3,3)});placement.DropDownStyle=ComboBoxStyle.DropDownList;placement.Width=310;placement.Items.AddRange(new object[]{"Default - leave windows unchanged","Center once","Restore saved position"});placement.SelectedIndex=(int)current.EffectivePlacement;windows.Controls.Add(placement);
            FlowLayoutPanel notifications=Group("Notifications",root);alerts.Text="Enable existing Discord recovery alerts";alerts.Checked=current.DiscordNotifications;notifications.Controls.Add(alerts);
            Button configure=new Button{Text="Configure Discord alerts...",AutoSize=true};
            // The checkbox state is pushed into Draft first so the sub-dialog starts from what is
            // on screen. Only OK copies its enabled flag and webhook back and resyncs the
            // checkbox.
            configure.Click+=delegate{Draft.DiscordNotifications=alerts.Checked;using(DiscordAlertsForm form=new DiscordAlertsForm(Draft))if(form.ShowDialog(this)==DialogResult.OK){Draft.DiscordNotifications=form.AlertsEnabled;Draft.DiscordWebhook=form.WebhookUrl;alerts.Checked=Draft.DiscordNotifications;}};
            notifications.Controls.Add(configure);notifications.Controls.Add(new Label{Text="Uses the existing alert grouping, webhook and recovery screenshot settings.",AutoSize=true});
            FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            Button cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true};Button save=new Button{Text="Save",AutoSize=true};buttons.Controls.Add(cancel);buttons.Controls.Add(save);root.Controls.Add(buttons);
            // Save has no DialogResult of its own, so a failed check keeps the form open.
            // CenterWindows is kept in step with the placement choice and is true only for Center
            // once. The webhook is checked before the path.
            CancelButton=cancel;AcceptButton=save;save.Click+=delegate{Draft.ClientPath=path.Text.Trim();Draft.EnableLoginDelays=delays.Checked;Draft.ConnectionRecovery=recovery.Checked;Draft.CharacterWindowTitle=title.Checked;Draft.WindowPlacement=(PlacementMode)placement.SelectedIndex;Draft.CenterWindows=Draft.WindowPlacement==PlacementMode.CenterOnce;Draft.DiscordNotifications=alerts.Checked;string error;if(Draft.DiscordNotifications&&!DiscordAlerts.Validate(Draft.DiscordWebhook,out error)){MessageBox.Show(this,"Configure a valid Discord webhook URL first.");return;}
                // An empty path is accepted. Otherwise the file must exist and be named L2.exe in
                // any letter case, so a path ending in system\l2.EXE passes.
                if(Draft.ClientPath.Length>0&&(!File.Exists(Draft.ClientPath)||!string.Equals(Path.GetFileName(Draft.ClientPath),"L2.exe",StringComparison.OrdinalIgnoreCase))){MessageBox.Show(this,"Choose an existing L2.exe.");return;}
                // The dialog closes with OK only after the file write succeeds. A write error
                // leaves the dialog open and shows the exception message.
                try{Draft.Save(ini);DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,"Cannot save settings: "+ex.Message);}};
        }
        /// <summary>
        /// Each call adds a group box to the next free cell of root and returns its inner top-down
        /// panel. That panel scrolls if its controls are taller than the row.
        /// </summary>
        private static FlowLayoutPanel Group(string text,TableLayoutPanel root){GroupBox box=new GroupBox{Text=text,Dock=DockStyle.Fill,ForeColor=Color.White,Padding=new Padding(12)};FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};box.Controls.Add(panel);root.Controls.Add(box);return panel;}
    }
}
