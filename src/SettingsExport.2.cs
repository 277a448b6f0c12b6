/*
 * Saves registry-backed settings and address-book contacts to a YAML file on the desktop and loads
 * them back. Export and Import both read the current values through GetSettings. Import compares
 * incoming values against that snapshot, writes only new or changed ones to the registry, merges
 * the comma-separated account list and updates contacts. MoveRegistryValues is a separate one-time
 * step that renames per-account registry values from a prefix form to the suffix form that
 * GetSettings and Import use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;
using AddressBookControl;

using System.Windows;

namespace SylaTra
{
    class SettingsExport
    {
        /// <summary>
        /// Export and Import both use this file name in the desktop folder.
        /// </summary>
        private const string SettingsFile = "myezinbox.yaml";

        private string desktopPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        public List<string> ListofStrings;

        public Dictionary<string, string> DictionaryOfIntegers;

        internal void Export()
        {
            string pathToSettingsExport = desktopPath + "\\" + SettingsFile;

            var serializer = new YamlDotNet.Serialization.SerializerBuilder().Build();

            Settings settings = GetSettings();

            // Each contact becomes one entry keyed by email, with name and key joined by a comma.
            // Contacts without an email are skipped, and a repeated email keeps only its first
            // contact, since Dictionary.Add would throw on a second one.
            foreach (System.Collections.Hashtable h in new AddressBookTable().GetAll())
            {
                Contact contact = new Contact(h);
                if (!string.IsNullOrEmpty(contact.email) && !settings.Addresses.ContainsKey(contact.email))
                    settings.Addresses.Add(contact.email, contact.name + "," + contact.key);
            }

            string yamlText = serializer.Serialize(settings);

            File.WriteAllText(pathToSettingsExport, yamlText);

            MessageBox.Show("Settings have been saved to " + pathToSettingsExport, "Done");
        }

        private Settings GetSettings()
        {
            Logger.Instance.Info("start export (get) op");
            RegistryKey regkey = RegistrySettings.get();

            Settings settings = new Settings();

            string keyName;

            // The fixed keys are always added, as an empty string when missing, so the existing
            // map in Import holds them even when unset.
            keyName = "apikey";
            settings.Key2Value.Add(keyName, regkey.GetValue(keyName, string.Empty) as string);

            keyName = "email.check.minutes";
            settings.Key2Value.Add(keyName, regkey.GetValue(keyName, string.Empty) as string);

            keyName = "compose.default";
            settings.Key2Value.Add(keyName, regkey.GetValue(keyName, string.Empty) as string);

            keyName = "emails";
            string emails = regkey.GetValue(keyName, string.Empty) as string;
            settings.Key2Value.Add(keyName, emails);

            // An empty list still splits into one empty entry, so keys such as ".encryp" are
            // written. An address listed twice makes Key2Value.Add throw on its second pass.
            string[] emailsarray = emails.Split(',');
            Logger.Instance.Info("start export (get) loop through emails...");
            foreach (var email in emailsarray)
            {
                Logger.Instance.Info("export (get) " + email);
                keyName = email + ".encryp";
                // The flag is stored as "1" or "0", with true passed as the default.
                string boolInAString = RegistrySettings.GetBoolValue(keyName, true) ? "1" : "0";
                settings.Key2Value.Add(keyName, boolInAString);

                keyName = email + ".private";
                AddValueIfNotNull(keyName, regkey, settings.Key2Value);

                keyName = email + ".public";
                AddValueIfNotNull(keyName, regkey, settings.Key2Value);

                keyName = email + ".name";
                AddValueIfNotNull(keyName, regkey, settings.Key2Value);

                keyName = email + ".password";
                AddValueIfNotNull(keyName, regkey, settings.Key2Value);

                keyName = email + ".imap";
                AddValueIfNotNull(keyName, regkey, settings.Key2Value);
            }
            Logger.Instance.Info("export (get) done");
            return settings;
        }

        internal static void MoveRegistryValues()
        {
            RegistryKey registryKey = RegistrySettings.get();

            // The "moved" marker makes the rename run once. It is set only after the loop, so a
            // failure partway leaves it unset and the next call repeats the renames.
            if (registryKey.GetValue("moved", null) != null)
                return;

            string keyName = "emails";
            string emails = registryKey.GetValue(keyName, string.Empty) as string;
            Logger.Instance.Info("reorg emails...");
            string[] emailarray = emails.Split(',');
            foreach (var email in emailarray)
            {
                Logger.Instance.Info("reorg " + email + " 1");
                // Each account's name, password and imap values go from the "name.x" form to the
                // "x.name" form, matching the keys GetSettings reads.
                keyName = "name." + email;
                string newName = email + ".name";
                Logger.Instance.Info("reorg " + email + " 2");
                RegistrySettings.Move(registryKey, keyName, newName);

                keyName = "password." + email;
                newName = email + ".password";
                Logger.Instance.Info("reorg " + email + " 3");
                RegistrySettings.Move(registryKey, keyName, newName);

                keyName = "imap." + email;
                newName = email + ".imap";
                Logger.Instance.Info("reorg " + email + " 4");
                RegistrySettings.Move(registryKey, keyName, newName);
                Logger.Instance.Info("reorg " + email + " 5");
            }

            Logger.Instance.Info("reorg registry done");

            registryKey.SetValue("moved", "true");
        }
        private void AddValueIfNotNull(string key, RegistryKey regkey, Dictionary<string, string> key2Value)
        {
            // GetValue without a default gives null for a missing value, and "as string" gives
            // null for a non-string one. Both, as well as empty strings, are left out of the map.
            string value = regkey.GetValue(key) as string;
            if (!string.IsNullOrEmpty(value))
                key2Value.Add(key, value);
        }

        internal void Import()
        {
            string pathToSettingsExport = desktopPath + "\\" + SettingsFile;
            if (!File.Exists(pathToSettingsExport))
            {
                MessageBox.Show(pathToSettingsExport + " not found", "Error");
                return;
            }
            MessageBoxResult mbr = MessageBox.Show("Imported settings may overwrite some existing settings. " +
                "Your good with that?",
                "Please confirm",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (mbr != MessageBoxResult.Yes)
                return;

            Logger.Instance.Info("Import settings start...");
            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder().Build();
            string yaml = File.ReadAllText(pathToSettingsExport);
            Settings incoming = deserializer.Deserialize<Settings>(yaml);
            // existing is read before any write, so every later comparison is against the registry
            // as it was before this import.
            Settings existing = GetSettings();

            RegistryKey regkey = RegistrySettings.get();

            string existingSettings = regkey.GetValue("emails", string.Empty) as string;

            string emails;
            // Without an "emails" entry the import stops here, so no accounts, contacts or fixed
            // keys are imported and no success message appears.
            if (incoming.Key2Value.ContainsKey("emails"))
            {
                emails = incoming.Key2Value["emails"];
                // When the lists differ, the registry gets the union from Merge, so accounts
                // present only locally are kept.
                if (!emails.Equals(existingSettings))
                    regkey.SetValue("emails", Merge(emails, existingSettings));
            }
            else
            {
                return;
            }

            Logger.Instance.Info("Import settings, emails...");

            // Only accounts named in the file are walked, and the same six suffixes that
            // GetSettings exports are imported for each one.
            foreach (string oneIncomingEmail in emails.Split(","))
            {
                Logger.Instance.Info("Import settings, email " + oneIncomingEmail);
                var keyName = oneIncomingEmail + ".encryp";
                ImportIfMissingOrChanged(keyName, regkey, existing.Key2Value, incoming.Key2Value);

                keyName = oneIncomingEmail + ".private";
                ImportIfMissingOrChanged(keyName, regkey, existing.Key2Value, incoming.Key2Value);

                keyName = oneIncomingEmail + ".public";
                ImportIfMissingOrChanged(keyName, regkey, existing.Key2Value, incoming.Key2Value);

                keyName = oneIncomingEmail + ".name";
                ImportIfMissingOrChanged(keyName, regkey, existing.Key2Value, incoming.Key2Value);

                keyName = oneIncomingEmail + ".password";
                ImportIfMissingOrChanged(keyName, regkey, existing.Key2Value, incoming.Key2Value);

                keyName = oneIncomingEmail + ".imap";
                ImportIfMissingOrChanged(keyName, regkey, existing.Key2Value, incoming.Key2Value);
            }

            Logger.Instance.Info("Import settings, addresses...");

            Dictionary<string, string>.KeyCollection emailAddresses = incoming.Addresses.Keys;
            AddressBookTable contacts = new AddressBookTable();
            foreach (string emailAddress in emailAddresses)
            {
                string nameCommaKey = incoming.Addresses[emailAddress];
                // The stored value is split on every comma, so a name containing a comma gives
                // Update more than two parts.
                contacts.Update(emailAddress, nameCommaKey.Split(','));
            }

            // These three keys are always in the snapshot, so an empty value in the file never
            // clears them.
            var keyName2 = "apikey";
            ImportIfMissingOrChanged(keyName2, regkey, existing.Key2Value, incoming.Key2Value);

            keyName2 = "email.check.minutes";
            ImportIfMissingOrChanged(keyName2, regkey, existing.Key2Value, incoming.Key2Value);

            keyName2 = "compose.default";
            ImportIfMissingOrChanged(keyName2, regkey, existing.Key2Value, incoming.Key2Value);

            Logger.Instance.Info("Import settings done");

            MessageBox.Show(pathToSettingsExport + " imported successfully", "Good");
        }

        private void ImportIfMissingOrChanged(string key, RegistryKey regkey, Dictionary<string, string> existing, Dictionary<string, string> incoming)
        {
            Logger.Instance.Info("import 0");
            if (!incoming.ContainsKey(key))
                return;
            Logger.Instance.Info("import 1");
            // A key absent from the snapshot is written as it is, even when empty. A key already
            // present is overwritten only by a non-empty, different value: existing "x" stays when
            // the file holds "" but becomes "y" when the file holds "y".
            if (!existing.ContainsKey(key))
            {
                Logger.Instance.Info("import " + key);
                regkey.SetValue(key, incoming[key]);
                return;
            }
            Logger.Instance.Info("import else " + key);
            string incomingvalue = incoming[key];
            if (incomingvalue == null || string.IsNullOrEmpty(incomingvalue))
                return;
            if (existing[key].Equals(incomingvalue))
                return;
            regkey.SetValue(key, incomingvalue);

        }

        internal static string Merge(string incoming, string existing)
        {
            // With no existing list the incoming one is returned unchanged. Otherwise each
            // incoming address not yet present is appended, so Merge("a,b", "b,c") gives "b,c,a".
            // Because existing is split again on each pass, an address repeated in incoming is
            // appended only once.
            if (existing == null || existing.ToString().Length < 1)
                return incoming;
            string[] emailsarry = incoming.Split(',');
            foreach (string email in emailsarry)
            {
                if (Array.IndexOf(existing.Split(','), email) > -1)
                    continue;
                existing = existing + "," + email;
            }
            return existing;
        }
    }
}
