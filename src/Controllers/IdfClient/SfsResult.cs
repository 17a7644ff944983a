namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// One solution as the IDF service answers it
    /// </summary>
    public class SfsResult
    {
        /// <summary>
        /// Gets or sets the Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the language code
        /// </summary>
        public string LC { get; set; }

        /// <summary>
        /// Gets or sets the Signature
        /// </summary>
        public Signature Signature { get; set; }

        /// <summary>
        /// Gets or sets the SolutionType
        /// </summary>
        public string SolutionType { get; set; }

        /// <summary>
        /// Gets or sets the Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the Uri
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Gets or sets the UriType
        /// </summary>
        public string UriType { get; set; }
    }

    /// <summary>
    /// The signature of a solution
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// Gets or sets the Severity
        /// </summary>
        public string Severity { get; set; }
    }
}
