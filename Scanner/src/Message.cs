/*
 * Serializable record of an action on a model and series, stamped with its creation time, whose
 * property changes are announced only when the notifier is called.
 */
using System;
using System.ComponentModel;

namespace Scanner
{
    [Serializable]
    public class Message : INotifyPropertyChanged
    {
        public Message() { }

        public Message(string model, string modelUID, string serie, string action)
        {
            Model = model;
            ModelUID = modelUID;
            Serie = serie;
            Action = action;
            // Local time at construction; the parameterless constructor leaves Date at
            // DateTime.MinValue.
            Date = DateTime.Now;
        }

        public DateTime Date { get; set; }
        public string Model { get; set; }
        public string Serie { get; set; }
        public string ModelUID { get; set; }
        public string Action { get; set; }


        #region PropertyChangeHandler

        /// <summary>
        /// Keeps subscribers out of the serialized data, since the event's backing field is
        /// skipped.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged = null;

        public void NotifyPropertyChanged(String propName) {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion

    }
}
