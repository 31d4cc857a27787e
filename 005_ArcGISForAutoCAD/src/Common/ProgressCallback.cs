namespace ArcGISForAutoCAD.Common
{
    /// <summary>
    /// Receives the progress of a long drawing operation as a count of items done.
    /// </summary>
    public delegate void ProgressCallback(int itemsDone);
}
