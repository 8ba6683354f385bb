using System;

namespace IconCtrl
{
    public class IconEditorEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
