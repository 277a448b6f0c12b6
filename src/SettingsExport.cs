/*
 * Copies the app's registry settings and address book to a YAML file on the desktop, and back
 * again. Export takes a snapshot of the registry from GetSettings, adds one address entry per
 * distinct email, and writes the YAML. Import reads the file and merges its email list into the
 * registry. It then passes each per-email value, the address entries and the fixed keys through
 * _Import, which adds missing values and overwrites differing non-empty ones. MoveRegistryValues
 * is a one-time rename of older per-email value names, guarded by a "moved" marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using YamlDotNet.Serialization;

namespace SylaTra;

internal class SettingsExport
{
    #region private
    /// <summary>
    /// Export writes and Import reads the same path: the desktop folder joined with this file name.
    /// </summary>
    private const string SettingsFile = "myezinbox.yaml";
    private string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    #endregion private

    #region public
    public List<string> ListofStrings;
    public Dictionary<string, string>  DictionaryOfIntegers;
    #endregion

    internal void Export()
    {
        string output = desktopPath + "\\" + SettingsFile;
        ISerializer serializer = new SerializerBuilder().Build();

        Settings settings = GetSettings();

        // get address book encodings list
        var ab = new AddressBookTable();
        var items = ab.GetAll();
        foreach (var item in items)
        {
            var contact = new AddressBookControl.Contact(item);
            // Rows without an email are skipped, and the first row for an email wins, since Add
            // would throw on a repeated key.
            if (string.IsNullOrEmpty(contact.email)) continue;
            if (settings.Addresses.ContainsKey(contact.email)) continue;
            // Stored as "name,key"; Import splits on commas, so a comma inside the name gives
            // extra parts.
            settings.Addresses.Add(contact.email, contact.name + "," + contact.key);
        }

        var str = serializer.Serialize(settings);
        // WriteAllText replaces any earlier export at the same path.
        File.WriteAllText(output, str);

        MessageBox.Show("Settings have been saved to " + output, "Done");
    }

    /// <summary>
    /// Builds a snapshot of the current registry: eight fixed keys, then, for each email in the
    /// comma-separated "emails" value, an encryp flag and up to five more values. Import also uses
    /// it as the baseline for what already exists.
    /// </summary>
    private Settings GetSettings()
    {
        
        Logger.Instance.Info("start export (get) op");
        string key;
        var regkey = RegistrySettings.Key();
        var settings = new Settings();

        key = "apikey.0";
        // Missing values come back as empty strings; a value stored as a non-string type becomes
        // null through "as".
        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "apikey.1";
        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "apikey.2";
        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "apikey.3";

        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "apikey.4";

        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "email.check.minutes";

        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "compose.default";

        settings.Key2Value.Add(key, regkey.GetValue(key, string.Empty) as string);
        key = "emails";

        string emails = regkey.GetValue(key, string.Empty) as string;
        settings.Key2Value.Add(key, emails);
        // An empty list splits into one empty name, which gives keys such as ".encryp". A repeated
        // email makes Add throw on its second pass.
        string[] emailsArray = emails.Split(',');
        
        Logger.Instance.Info("start export (get) loop through emails...");

        foreach (string email in emailsArray)
        {
            Logger.Instance.Info("export (get) " + email);
            key = $"{email}.encryp";
            // Always recorded, as "1" or "0", defaulting to enabled. The other per-email values go
            // through Save and are left out when empty.
            string value = RegistrySettings.GetBoolValue(key, true) ? "1" : "0";
            settings.Key2Value.Add(key, value);
            key = $"{email}.private";
            Save(key, regkey, settings.Key2Value);
            key = $"{email}.public";
            Save(key, regkey, settings.Key2Value);
            key = $"{email}.name";
            Save(key, regkey, settings.Key2Value);
            key = $"{email}.password";
            Save(key, regkey, settings.Key2Value);
            key = $"{email}.imap";
            Save(key, regkey, settings.Key2Value);
        }
        
        Logger.Instance.Info("export (get) done");

        return settings;
    }

    internal static void MoveRegistryValues()
    {
        var _Regkey = RegistrySettings.Key();
        if (_Regkey.GetValue("moved", null) != null) return;

        string key;
        var emaillist = _Regkey.GetValue("emails", string.Empty) as string;
        string[] emailsArray = emaillist.Split(',');

        Logger.Instance.Info("reorg emails...");

        foreach (string email in emailsArray)
        {
            Logger.Instance.Info("reorg " + email + " 1");
            key = "name." + email;
            string key_ = email + ".name";
            Logger.Instance.Info("reorg " + email + " 2");
            RegistrySettings.Move(_Regkey, key, key_);
            key = "password." + email;
            key_ = email + ".password";
            Logger.Instance.Info("reorg " + email + " 3");
            RegistrySettings.Move(_Regkey, key, key_);
            key = "imap." + email;
            key_ = email + ".imap";
            Logger.Instance.Info("reorg " + email + " 4");
            RegistrySettings.Move(_Regkey, key, key_);
            Logger.Instance.Info("reorg " + email + " 5");
        }

        Logger.Instance.Info("reorg registry done");

        _Regkey.SetValue("moved", "true");
    }

    private void Save(string key, Microsoft.Win32.RegistryKey regkey, Dictionary<string, string> key2Value)
    {
        // Without a default, GetValue returns null for a missing value, so absent or empty values
        // never enter the dictionary, and _Import then treats them as new.
        var value = regkey.GetValue(key) as string;
        if (!string.IsNullOrEmpty(value)) key2Value.Add(key, value);
    }
    
    internal void Import()
    {
        string compareFile = desktopPath + "\\" + SettingsFile;
        if (!File.Exists(compareFile))
        {
            MessageBox.Show(compareFile + " not found", "Error");
            return;
        }
        var res = MessageBox.Show("Imported settings may overwrite some existing settings. Your good with that?", "Please confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        // Only Yes continues; No and Cancel both abort before anything is written.
        if (res != MessageBoxResult.Yes) return;

        Logger.Instance.Info("Import settings start...");

        IDeserializer deserializer = new DeserializerBuilder().Build();
        string yaml = File.ReadAllText(compareFile);
        var settingsIN = deserializer.Deserialize<Settings>(yaml);

        // The snapshot is taken before any writes, so _Import compares against the values as they
        // were when the import began.
        var settingsNOW= GetSettings();
        var regkey = RegistrySettings.Key();
        string emailsTHISCOMPUTER = regkey.GetValue("emails", string.Empty) as string;

        string emails;
        // With no "emails" key the import stops here, skipping accounts, addresses and the fixed
        // keys.
        if (settingsIN.Key2Value.ContainsKey("emails"))
        {
            emails = settingsIN.Key2Value["emails"];
            if (!emails.Equals(emailsTHISCOMPUTER)) 
                regkey.SetValue("emails", Merge(emails, emailsTHISCOMPUTER));  // can throw here
        }
        else return;

        Logger.Instance.Info("Import settings, emails...");

        string key;
        // Walks the file's list only, so emails known just to this computer are left untouched. An
        // email that is new to this computer has no snapshot entries, so all its values are
        // written.
        string[] emailsArray = emails.Split(",");
        foreach (string email in emailsArray)
        {
            Logger.Instance.Info("Import settings, email " + email);

            key = $"{email}.encryp";
            _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

            key = $"{email}.private";
            _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

            key = $"{email}.public";
            _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

            key = $"{email}.name";
            _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

            key = $"{email}.password";
            _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

            key = $"{email}.imap";
            _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);
        }

        Logger.Instance.Info("Import settings, addresses...");

        // take care of addresses
        Dictionary<string, string>.KeyCollection keys = settingsIN.Addresses.Keys;
        var addresses = new AddressBookTable();
        foreach (string address in keys)
        {
            var value = settingsIN.Addresses[address];
            // Splits the "name,key" text back into the parts Export joined.
            addresses.Update(address, value.Split(','));
        }

        key = "apikey.0";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        key = "apikey.1";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        key = "apikey.2";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        key = "apikey.3";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        key = "apikey.4";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        key = "email.check.minutes";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        key = "compose.default";
        _Import(key, regkey, settingsNOW.Key2Value, settingsIN.Key2Value);

        Logger.Instance.Info("Import settings done");

        MessageBox.Show(compareFile + " imported successfully", "Good");
    }

    /// <summary>
    /// Writes one incoming value. If the key is absent from the file, nothing happens. If it is
    /// absent from the snapshot, it is written as is, even when empty. If it is present in both, it
    /// is written only when the incoming value is non-empty and differs. Example: snapshot
    /// "apikey.0"="A" with file value "B" writes B; file value "" keeps A.
    /// </summary>
    private void _Import(string key, Microsoft.Win32.RegistryKey regkey, Dictionary<string, string> existing, Dictionary<string, string> incoming)
    {
        Logger.Instance.Info("import 0");
    
        if (!incoming.ContainsKey(key)) return;
    
        Logger.Instance.Info("import 1");
    
        // is not in list, just import!
        if (!existing.ContainsKey(key))
        {
            Logger.Instance.Info("import " + key);
            regkey.SetValue(key, incoming[key]);
            return;
        }

        Logger.Instance.Info("import else " + key);
    
        // update OR leave alone
        var val = incoming[key];

        if (val == null || string.IsNullOrEmpty(val)) return;
    
        if (existing[key].Equals(val)) return;

        regkey.SetValue(key, val);
    }

    /// <summary>
    /// Adds each of incoming to existing if not present; returns incoming when existing is empty
    /// </summary>
    internal static string Merge(string incoming, string existing)
    {
        // Example: incoming "a,b,a" with existing "b,c" gives "b,c,a". Existing is re-split on
        // each pass, so a repeated name is added once; existing order is kept and new names follow
        // in incoming order.
        if ((existing == null) || (existing.ToString().Length < 1))
            return incoming;

        string[] array = incoming.Split(',');
        foreach (string i in array)
            if (Array.IndexOf(existing.Split(','), i) <= -1)
                existing = existing + "," + i;

        return existing;
    }
}
