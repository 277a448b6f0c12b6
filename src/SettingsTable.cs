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

    public class Kitty
    {
        internal string name = string.Empty;
        internal string email = string.Empty;
        internal string password = string.Empty;
    }
}
