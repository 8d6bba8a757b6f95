/*
 * Bindable model for one view or camera listed by a server connection; each setter raises
 * PropertyChanged for its property and for the computed properties that depend on it, so icon,
 * colour and visibility bindings refresh together.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AgentNotifications
{
    public class DeviceModel : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public int OType { get; set; }
        private string _name = "";
        public string Name
        {
            get => _name;
            set { _name = value; Notify(nameof(Name)); }
        }

        private bool _enabled;
        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; Notify(nameof(Enabled)); Notify(nameof(EnabledIcon)); Notify(nameof(EnabledColor)); }
        }

        private bool _recording;
        public bool Recording
        {
            get => _recording;
            set { _recording = value; Notify(nameof(Recording)); Notify(nameof(RecordingVisibility)); }
        }

        private bool _active;
        public bool Active
        {
            get => _active;
            set { _active = value; Notify(nameof(Active)); }
        }

        private BitmapImage _preview;
        public BitmapImage Preview
        {
            get => _preview;
            set { _preview = value; Notify(nameof(Preview)); }
        }

        public string EnabledIcon => Enabled ? "Eye" : "EyeSlash";
        public string EnabledColor => Enabled ? "White" : "#888888";
        public Visibility RecordingVisibility => Recording ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// True for entries from the "views" array, whose Id is a list position rather than a
        /// server object id.
        /// </summary>
        public bool IsView { get; set; }

        /// <summary>
        /// Example: camera 5 streams from video.mjpg?oids=5, while the view at position 1 uses
        /// viewIndex=1.
        /// </summary>
        public string MjpegPath => IsView ? $"video.mjpg?viewIndex={Id}" : $"video.mjpg?oids={Id}";
        public string GrabPath => $"grab/{OType}/{Id}.jpg?maintainAR=false&size=260x180";

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
