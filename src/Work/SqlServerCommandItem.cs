/*
 * Holds one SQL command text with its IgnoreResult flag; both are set once by the constructor and
 * are read-only outside the class.
 */
namespace GalreVo.Work
{
    class SqlServerCommandItem
    {
        #region public properties

        public bool IgnoreResult { get; private set; }
        public string Command { get; private set; }

        #endregion //public properties

        //Constructor
        public SqlServerCommandItem(bool ignoreResult, string command)
        {
            this.IgnoreResult = ignoreResult;
            this.Command = command;
        }
    }
}
