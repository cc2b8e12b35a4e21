/*
 * One backing track row in the browse dialog, holding its ID, hash, title, extension, URL and
 * details, plus a status text with its colour and a playing flag that raise change notifications
 * for the list bindings.
 */
using dalroren.glob;
using NLog;
using System.Windows.Media;

namespace dalroren.components {
  // UI列表数据
  public class AccompanimentItem : System.ComponentModel.INotifyPropertyChanged {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public int ID { get; set; }
    public string Hash { get; set; }
    public string Title { get; set; }
    public string Ext { get; set; }
    public string Status { get; set; }
    public string URL { get; set; }

    public PublistItemDetails details { get; set; }

    public bool Playing { get; private set; } = false;

    public void SetPlaying(bool playing) {
      // Notifies only on a real change, which switches the preview button between its two labels.
      if (Playing != playing) {
        Playing = playing;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Playing"));
      }
    }
    public void SetStatus(string status, bool error) {
      Status = status;
      // Errors show in red and anything else in white; both properties are announced so the text
      // and colour refresh together.
      StatusBrush = new SolidColorBrush(error ? Colors.Red : Colors.White);
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Status"));
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("StatusBrush"));
    }
    public Brush StatusBrush { get; set; } = new SolidColorBrush(Colors.White);
  }
}
