/*
 * Shows the address book as an editable grid of Contact objects loaded from the address book
 * table, and writes changes back. Saving runs in bulk when the control loses focus: new rows are
 * inserted and get their rowid back, and existing rows are updated. Removing a row deletes its
 * stored entry at once, through the collection's change event. The static Instance
 * gives other code the live control, for example to reload the grid.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SylaTra
{

    /// <summary>
    /// Interaction logic for AddressBook.xaml
    /// </summary>
    public partial class AddressBookControl : UserControl
    {
        internal Window? parent_ { get; set; }


        public class Contact
        {
            /// <summary>
            /// A value of -1 marks a contact not yet stored; _save inserts such rows and then
            /// records the rowid it finds.
            /// </summary>
            public int id = -1;

            public Contact()
            {
            }

            internal Contact(Hashtable row)
            {
                // The query returns rowid as a 64-bit integer, so it is unboxed as long before it
                // is narrowed to int.
                var rowId = (long)row["rowid"];
                id = (int)rowId;
                name = row["name"] as string;
                email = row["email"] as string;
                key = row["email"] == null ? "" : row["key"] as string;
            }

            public string? name { get; set; }
            public string? email { get; set; }
            public string? key { get; set; }
        }

        public AddressBookControl()
        {
            Instance = this;
            InitializeComponent();
            // Columns are added only on this first fill; Refresh passes false so that reloading
            // does not add them again.
            FillGrid(true);
            InitFonts();
        }

        private void FillGrid(bool create)
        {
            // Each fill replaces the grid's items with a new collection, and the handler is
            // attached only after loading, so loading itself raises no change events.
            var nameMail = new ObservableCollection<Contact>();
            addressGrid.ItemsSource = nameMail;

            if (create)
            {
                addressGrid.ColumnWidth = DataGridLength.SizeToCells;
                addressGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding("name"), MinWidth = 142 });
                addressGrid.Columns.Add(new DataGridTextColumn { Header = "Email", Binding = new Binding("email"), MinWidth = 142 });
                // The key column is read-only and takes the remaining width, so keys are never
                // edited from this grid.
                addressGrid.Columns.Add(new DataGridTextColumn { Header = "Public AES-GCM Key", Binding = new Binding("key"), MinWidth = 142, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            }


            var table = new AddressBookTable();
            var all = table.GetAll();
            foreach (Hashtable hash in all)
                nameMail.Add(new Contact(hash));

            nameMail.CollectionChanged += TableChanged;
        }

        protected void ABLostFocus(object sender, RoutedEventArgs e)
        {
            _save();
        }

        protected void addressGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
        }

        protected void addressGrid_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        internal void _save()
        {
            addressGrid.ItemsSource.GetEnumerator().MoveNext();
            var table = new AddressBookTable();
            var en = addressGrid.ItemsSource.GetEnumerator();
            while (en.MoveNext())
            {
                try
                {
                    var c = (Contact)en.Current;
                    // New rows are stored with an empty key and the current UTC time. The rowid is
                    // then looked up by email, ignoring case, as the newest row with it, so later
                    // saves update the row instead of inserting it again.
                    if (c.id < 0)
                    {
                        // A row missing its name or email is skipped and stays unsaved until both
                        // are filled in.
                        if (!string.IsNullOrEmpty(c.name) && !string.IsNullOrEmpty(c.email))
                        {
                            var ok = table.Insert(c.name, c.email, "", DateTime.UtcNow);
                            if (ok)
                            {
                                c.id = Util.GetInt(table.GetId(c.email), 0);
                            }
                        }
                    }
                    else
                    {
                        // The table's Update changes the row only when its name or email differs
                        // from what is stored.
                        if (!string.IsNullOrEmpty(c.name) && !string.IsNullOrEmpty(c.email))
                            table.Update(c.id, c.name, c.email);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one contact is logged, and the loop goes on with the next one.
                    Logger.Instance.Error("Save address book entry: " + ex.Message);
                }

            }
        }

        protected void TableChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            var table = new AddressBookTable();
            // Only removals reach the database here; additions and edits wait for _save. Only
            // the removed row is deleted, by its rowid; a row never saved has nothing stored.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Contact c in e.OldItems!)
                {
                    if (c.id >= 0)
                        table.Delete(c.id);
                }
            }
        }

        internal static AddressBookControl? Instance;
        internal static string _copyright = "Copyright (c) 2023 - 2025 vendor.example all rights reserved";

        internal void Refresh()
        {
            FillGrid(false);
        }
        private void InitFonts()
        {
            var size = RegistrySettings.GetDoubleValue("fontsize");
            // A size of zero or outside 8 to 22 keeps the default; any size in range, such as 10
            // or 14, becomes the control's FontSize.
            if (size == 0 || size < 8 || size > 22)
                return;
            var defFontsize = 12;
            var largerThanDefault = size > defFontsize;
            if (size > defFontsize)
                this.FontSize = size;
            if (!largerThanDefault)
                this.FontSize = size;
        }
    }
}
