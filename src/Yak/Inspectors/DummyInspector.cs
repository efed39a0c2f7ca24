namespace Yak.Inspectors
{
    /// <summary>
    /// An inspector that finds no manifest
    /// </summary>
    public class DummyInspector : IInspector
    {
        /// <summary>
        /// Returns no manifest
        /// </summary>
        /// <returns>Always null</returns>
        public Manifest Inspect()
        {
            // Callers must handle a null manifest here; this inspector never produces one, so any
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
