namespace App
{
    /// <summary>
    /// The session states OpenXRManager records; BeginSession sets Running and EndSession Stopping.
    /// </summary>
    internal enum SessionState : uint
    {
        Unknown = 0,
        Synchronized = 1,
        Visible = 2,
        Running = 3,
        Stopping = 4
    }

    /// <summary>
    /// One entry of EnumerateViewConfigurationViews: the tag, then the five-uint view layout.
    /// </summary>
    internal struct ViewConfigurationView
    {
        public StructureType Type;
        public nint Next;
        public ViewConfigurationViewLayout Layout;
    }
}
