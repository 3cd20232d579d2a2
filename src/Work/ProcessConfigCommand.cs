/*
 * Holds one command of a processing configuration: its text and description, whether a failure may
 * be ignored, and an optional source id and connection string, all fixed at construction.
 */
namespace GalreVo.Work
{
    class ProcessConfigCommand
    {
        #region public properties

        public bool IgnoreError { get; private set; }
        public string Description { get; private set; }
        public string Command { get; private set; }
        public int SOURCE_ID { get; private set; }
        public string ConnectionString { get; private set; }

        #endregion //public properties

        //Constructor
        public ProcessConfigCommand(bool ignoreError, string description, string command)
            : this(ignoreError, description, command, 0, null)
        {
        }

        /// <summary>
        /// The three-argument constructor passes 0 and null here, so a command without a source has
        /// SOURCE_ID 0 and no connection string.
        /// </summary>
        public ProcessConfigCommand(bool ignoreError, string description, string command, int sourceId, string connectionString)
        {
            this.IgnoreError = ignoreError;
            this.Description = description;
            this.Command = command;
            this.SOURCE_ID = sourceId;
            this.ConnectionString = connectionString;
        }
    }
}
