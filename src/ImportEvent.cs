/*
 * Holds one import request (target URL, method, payload, event name, option flags and the related
 * User and Group) together with its observable progress state. Only Status and the four Is* flags
 * raise PropertyChanged; the request properties are plain auto-properties and notify no one when
 * changed. A new instance starts as waiting, with Status "Waiting". The four flags are independent
 * booleans, so callers must set and clear them together to keep them consistent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DorriTor
{
    public class ImportEvent : INotifyPropertyChanged
    {
        public string URL { get; set; }
        public string Method { get; set; }
        public string Data { get; set; }
        public string Event { get; set; }
        public bool Service { get; set; }
        public bool AddGroup { get; set; }
        public bool AddFlags { get; set; }
        public User User { get; set; }
        public Group Group { get; set; }

        string m_status;
        bool m_isError;
        bool m_isPending;
        bool m_isWaiting;
        bool m_isDone;

        public event PropertyChangedEventHandler PropertyChanged;

        public ImportEvent()
        {
            m_isWaiting = true;
            m_status = "Waiting";
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a listener that unsubscribes between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises no event when the new value equals the old one; for example,
        /// setting Status to "Waiting" on a fresh instance fires nothing.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public string Status
        {
            get { return m_status;  }
            set { SetField(ref m_status, value, "Status"); }
        }
        public bool IsError
        {
            get { return m_isError; }
            set { SetField(ref m_isError, value, "IsError"); }
        }
        public bool IsPending
        {
            get { return m_isPending; }
            set { SetField(ref m_isPending, value, "IsPending"); }
        }
        public bool IsWaiting
        {
            get { return m_isWaiting; }
            set { SetField(ref m_isWaiting, value, "IsWaiting"); }
        }
        public bool IsDone
        {
            get { return m_isDone; }
            set { SetField(ref m_isDone, value, "IsDone"); }
        }
    }
}
