/*
 * Shows the stored contacts in an editable grid and writes changes back to AddressBookTable. The
 * constructor publishes the instance, builds the grid through Load and then applies a saved font
 * size. Load wraps each stored row in a Contact inside a new observable collection. Only after
 * filling that collection does it hook TableChanged, so rows removed from the grid are deleted
 * from the table at once. Additions and edits are written only when _save runs on focus loss.
 * _save inserts contacts whose id is still negative and updates the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace SylaTra
{
    public partial class AddressBookControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently created control and
        /// other code can reach it without holding a reference.
        /// </summary>
        internal static AddressBookControl Instance;
        internal static string _copyright = "Copyright (c) 2023 - 2025 ContosoSoft.example all rights reserved";

        public AddressBookControl()
        {
            AddressBookControl.Instance = this;
            // InitializeComponent must run before Load, because Load uses addressGrid, which the
            // markup creates.
            this.InitializeComponent();
            // Passing true makes Load add the three columns; Refresh passes false so they are not
            // added a second time.
            this.Load(true);
            this.SetFontSize();
        }

        internal Window parent_ { get; set; }        

        /// <summary>
        /// In-memory copy of one AddressBook row; the grid columns bind to its properties by the
        /// names name, email and key.
        /// </summary>
        public class Contact
        {
            /// <summary>
            /// -1 marks a contact that has not been stored yet, so _save inserts it and
            /// TableChanged has nothing to delete for it.
            /// </summary>
            public int id = -1;

            public Contact() { }

            /// <summary>
            /// Expects a row as returned by GetAll: rowid is unboxed as a long before narrowing,
            /// and name, email or key become null when the value is missing or not a string.
            /// </summary>
            internal Contact(Hashtable row)
            {
                long rid = (long)row["rowid"];
                this.id = (int)rid;
                this.name = row["name"] as string;
                this.email = row["email"] as string;
                this.key = row["key"] as string;
            }

            public string name { get; set; }

            public string email { get; set; }

            public string key { get; set; }
        }

        /// <summary>
        /// Each call builds a new collection and makes it the grid's source, so on Refresh any grid
        /// rows not yet saved are replaced by what the table holds.
        /// </summary>
        private void Load(bool create)
        {
            var listItems = new System.Collections.ObjectModel.ObservableCollection<Contact>();
            this.addressGrid.ItemsSource = listItems;
            if (create)
            {
                // SizeToCells fits columns to their content; the key column sets its own star
                // width so it fills the remaining space.
                this.addressGrid.ColumnWidth = DataGridLength.SizeToCells;

                this.addressGrid.Columns.Add(
                    new DataGridTextColumn
                    {
                        Header = "Name",
                        Binding = new System.Windows.Data.Binding("name"),
                        MinWidth = 142
                    }
                    );

                this.addressGrid.Columns.Add(
                    new DataGridTextColumn
                    {
                        Header = "Email",
                        Binding = new System.Windows.Data.Binding("email"),
                        MinWidth = 142
                    }
                    );
                // Read-only in the grid; _save inserts new contacts with an empty key and never
                // writes the key column.
                this.addressGrid.Columns.Add(
                    new DataGridTextColumn
                    {
                        Header = "Public AES-GCM Key",
                        Binding = new System.Windows.Data.Binding("key"),
                        MinWidth = 142,
                        IsReadOnly = true,
                        Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                    }
                    );
            }
            AddressBookTable ab = new AddressBookTable();
            List<Hashtable> rows = ab.GetAll();
            foreach (Hashtable row in rows)
            {
                listItems.Add(new Contact(row));
            }
            // Subscribing after the loop keeps the initial Adds from reaching TableChanged.
            listItems.CollectionChanged += this.TableChanged;
        }

        /// <summary>
        /// Only on focus loss do new and edited grid rows reach the database.
        /// </summary>
        protected void ABLostFocus(object sender, RoutedEventArgs e)
        {
            this._save();            
        }

        protected void addressGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            
        }

        protected void addressGrid_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// A contact is written only when both name and email are non-empty; other rows are left
        /// out. Example: a new row "Ann", "ann@x" with id -1 is inserted with an empty key and the
        /// current UTC time, then gets its rowid. A row with id 5 goes to Update instead.
        /// </summary>
        internal void _save()
        {
            var item0 = this.addressGrid.ItemsSource.GetEnumerator();
            item0.MoveNext();

            // SAVE NEW ADDRESSES...
            AddressBookTable ut = new AddressBookTable();

            System.Collections.IEnumerator en1 = this.addressGrid.ItemsSource.GetEnumerator();
            while (en1.MoveNext())
            {
                try
                {
                    Contact c = en1.Current as Contact;
                    if (c.id < 0 && !string.IsNullOrEmpty(c.name) && !string.IsNullOrEmpty(c.email))
                    {
                        // After inserting, the id of the newest row with this email is read back so
                        // the next save updates this row instead of inserting it again.
                        if (ut.Insert(c.name, c.email, "", DateTime.UtcNow))
                            c.id = Util.GetInt(ut.GetId(c.email), 0);
                    }
                    else if (!string.IsNullOrEmpty(c.name) && !string.IsNullOrEmpty(c.email))
                    {
                        // Update's condition makes this a no-op when neither name nor email
                        // changed, so unchanged contacts touch no data.
                        ut.Update(c.id, c.name, c.email);
                    }
                }
                catch (Exception ex)
                {
                    // A failing contact is logged and the loop carries on with the next one.
                    Logger.Instance.Error("Save address book entry: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only Remove is handled; added rows are written later by _save.
        /// </summary>
        protected void TableChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AddressBookTable db = new AddressBookTable();
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var cc in e.OldItems)
                {
                    Contact cca = cc as Contact;
                    // Deletes only the removed row; a row never saved has nothing stored.
                    if (cca.id >= 0)
                        db.Delete(cca.id);
                }
            }
        }

        internal void Refresh()
        {
            this.Load(false);
        }

        /// <summary>
        /// Settings values of 0, below 8 or above 22 leave the font size unchanged. Any other value
        /// becomes the control's FontSize through one of the two branches, e.g. 14 or 10 is applied
        /// as is.
        /// </summary>
        private void SetFontSize()
        {
            double size = RegistrySettings.GetDoubleValue("fontsize");
            if (size == 0 || size < 8 || size > 22) { return; }
            int defFontsize = 12;
            bool isBig = size > defFontsize;
            if (size > defFontsize)
                this.FontSize = size;
            if (!isBig)
                this.FontSize = size;
        }
    }
}
