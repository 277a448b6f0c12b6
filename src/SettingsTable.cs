namespace SylaTra
{
    internal class SettingsTable : SqliteTable
    {
        /// <summary>
        /// The statement itself tolerates an already existing table.
        /// </summary>
        private string CREATE = "CREATE TABLE If Not Exists [Settings] (" +
                                        "[name] VARCHAR NOT NULL, " +
                                        "[value] VARCHAR NOT NULL)";

        internal SettingsTable() : base()
        {
            this.CreateTable("Settings", this.CREATE);
        }
    }

    /// <summary>
    /// A plain holder whose fields start as empty strings rather than null.
    /// </summary>
    public class Account
    {
        internal string name = string.Empty;
        internal string email = string.Empty;
        internal string password = string.Empty;
    }
}
