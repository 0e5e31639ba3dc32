using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows.Input;

namespace OysterToolkitSetup
{
    /// <summary>
    /// The setup window's state. Screen is one of choose, update, remove, work and done; the window
    /// binds to the texts, the commands and the tools. Free of WPF types: ICommand and
    /// INotifyPropertyChanged are in System.dll.
    /// </summary>
    internal class SetupVm : INotifyPropertyChanged
    {
        private readonly Manifest manifest;
        private readonly Command primary, secondary, link;
        private string action = "install";
        private int exitCode;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CloseRequested;

        public List<ToolItem> Tools { get; private set; }
        public string Screen { get; private set; }
        public string Heading { get; private set; }
        public string Message { get; private set; }
        public string Log { get; private set; }
        public string PrimaryText { get; private set; }
        public string SecondaryText { get; private set; }
        public string LinkText { get; private set; }
        public bool ToolsShown { get { return Screen == "choose" || Screen == "update"; } }
        public bool LogShown { get { return Screen == "work" || Screen == "done"; } }
        public ICommand PrimaryCommand { get { return primary; } }
        public ICommand SecondaryCommand { get { return secondary; } }
        public ICommand LinkCommand { get { return link; } }

        public SetupVm(Manifest manifest, bool uninstall)
        {
            this.manifest = manifest;
            Tools = new List<ToolItem>();
            foreach (ToolInfo t in manifest.Tools) Tools.Add(new ToolItem(t, Manifest.InstalledVersion(t)));
            // Nothing installed: every tool is offered. Otherwise the installed ones are updated.
            bool any = AnyInstalled();
            foreach (ToolItem t in Tools)
            {
                t.SetQuiet(!any || t.Installed != null);
                t.PropertyChanged += delegate { primary.Raise(); };
            }
            // Nothing runs while the installer works, and Install or Update needs a selected tool.
            primary = new Command(Primary, delegate { return Screen != "work" && (!ToolsShown || Tools.Exists(delegate(ToolItem t) { return t.Selected; })); });
            secondary = new Command(Secondary, delegate { return true; });
            link = new Command(delegate { Show("remove"); }, delegate { return Screen == "update"; });
            Show(uninstall ? "remove" : any ? "update" : "choose");
        }

        private bool AnyInstalled()
        {
            return Tools.Exists(delegate(ToolItem t) { return t.Installed != null; });
        }

        private void Primary()
        {
            if (Screen == "done") { Close(); return; }
            if (Screen == "remove") { Run("uninstall", string.Join(",", manifest.Ids.ToArray())); return; }
            List<string> ids = new List<string>();
            foreach (ToolItem t in Tools) if (t.Selected) ids.Add(t.Info.Id);
            Run("install", string.Join(",", ids.ToArray()));
        }

        private void Secondary()
        {
            if (Screen == "remove") Show(AnyInstalled() ? "update" : "choose");
            else Close();
        }

        private void Close()
        {
            EventHandler h = CloseRequested;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// The installer runs on a pool thread; its result is posted back to the thread that
        /// started it (the window's, through its synchronization context).
        /// </summary>
        private void Run(string what, string ids)
        {
            action = what;
            Log = "";
            Show("work");
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            ThreadPool.QueueUserWorkItem(delegate
            {
                StringBuilder log = new StringBuilder();
                int rc = Runner.RunBlocking(what, ids, log);
                ui.Post(delegate { Finish(rc, log.ToString()); }, null);
            });
        }

        private void Finish(int rc, string log)
        {
            if (rc == 0 && action == "install") Registration.Register(manifest);
            if (rc == 0 && action == "uninstall") Registration.Unregister();
            foreach (ToolItem t in Tools) t.Installed = Manifest.InstalledVersion(t.Info);
            exitCode = rc;
            Log = log;
            Show("done");
        }

        /// <summary>Shows a screen with sample log text, for the build check's images; runs nothing.</summary>
        public void Sample(string screen)
        {
            StringBuilder log = new StringBuilder();
            foreach (ToolItem t in Tools) log.AppendLine(t.Info.Id + ": installed");
            action = "install";
            exitCode = 0;
            Log = log.ToString();
            Show(screen);
        }

        /// <summary>Gives every tool an installed version older than the manifest's and shows update.</summary>
        public void SampleInstalled()
        {
            foreach (ToolItem t in Tools) t.Installed = "0.9.0";
            Show("update");
        }

        private void Show(string screen)
        {
            Screen = screen;
            bool removing = action == "uninstall";
            PrimaryText = SecondaryText = LinkText = null;
            switch (screen)
            {
                case "choose":
                    Heading = "Install Oyster Toolkit";
                    Message = "Choose the tools to install.";
                    PrimaryText = "Install";
                    SecondaryText = "Cancel";
                    break;
                case "update":
                    Heading = "Update Oyster Toolkit";
                    Message = "Choose the tools to install or update.";
                    PrimaryText = "Update";
                    SecondaryText = "Close";
                    LinkText = "Remove Oyster Toolkit";
                    break;
                case "remove":
                    Heading = "Remove Oyster Toolkit";
                    Message = "This removes every tool of Oyster Toolkit and its entry in Installed apps.";
                    PrimaryText = "Remove";
                    SecondaryText = "Back";
                    break;
                case "work":
                    Heading = removing ? "Removing Oyster Toolkit" : "Installing Oyster Toolkit";
                    Message = "This takes a moment.";
                    break;
                default:
                    Heading = exitCode != 0 ? "Setup didn't finish" : removing ? "Oyster Toolkit is removed" : "Oyster Toolkit is installed";
                    Message = exitCode != 0 ? "The installer stopped with exit code " + exitCode + ". Its log is below." : "Everything went through.";
                    PrimaryText = "Close";
                    break;
            }
            // An empty name tells the bindings that every property changed.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(""));
            primary.Raise();
            link.Raise();
        }
    }

    internal class ToolItem : INotifyPropertyChanged
    {
        private string installed;
        private bool selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public ToolItem(ToolInfo info, string installed)
        {
            Info = info;
            this.installed = installed;
        }

        public ToolInfo Info { get; private set; }
        public string Name { get { return Info.Name; } }
        public string Summary { get { return Info.Summary; } }
        public string AdminNote { get { return Info.Admin ? "Needs administrator rights." : null; } }

        public string VersionText
        {
            get
            {
                if (installed == null) return "Version " + Info.Version;
                if (installed == "?") return "Installed, version " + Info.Version + " available";
                if (installed == Info.Version) return "Version " + installed + ", up to date";
                return "Version " + installed + " installed, " + Info.Version + " available";
            }
        }

        /// <summary>
        /// The version on disk, "?" when the tool is on disk without a stamp, null when it isn't
        /// installed.
        /// </summary>
        public string Installed
        {
            get { return installed; }
            set { installed = value; Changed(""); }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; Changed("Selected"); }
        }

        /// <summary>Sets Selected without raising any change.</summary>
        public void SetQuiet(bool value)
        {
            selected = value;
        }

        private void Changed(string name)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    internal sealed class Command : ICommand
    {
        private readonly Action run;
        private readonly Func<bool> can;

        public event EventHandler CanExecuteChanged;

        public Command(Action run, Func<bool> can)
        {
            this.run = run;
            this.can = can;
        }

        public bool CanExecute(object parameter) { return can(); }

        public void Execute(object parameter)
        {
            if (can()) run();
        }

        public void Raise()
        {
            EventHandler h = CanExecuteChanged;
            if (h != null) h(this, EventArgs.Empty);
        }
    }
}
