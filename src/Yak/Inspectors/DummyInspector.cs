namespace Yak.Inspectors
{
    /// <summary>
    /// An inspector that finds nothing
    /// </summary>
    public class DummyInspector : IInspector
    {
        /// <summary>
        /// Returns no inspection result
        /// </summary>
        /// <returns>Always null</returns>
        public InspectionInfo Inspect()
        {
            // Callers must handle a null result here; this inspector never produces one, so any
            // dereference without a check fails.
            return null;
        }

        /// <summary>
        /// Gets the filename, which is always empty
        /// </summary>
        public string Filename
        {
            get
            {
                // An empty string, not null.
                return "";
            }
        }
    }
}
