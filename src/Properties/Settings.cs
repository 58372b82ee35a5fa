/*
 * Holds the program's user-scoped settings on top of ApplicationSettingsBase. Each typed property
 * reads and writes the base indexer under its own name. The typed views over the JSON strings
 * build new objects on every read. Changes must therefore be written back, either through a setter
 * or through the Save/Delete server methods, which reserialize and save at once. The API password
 * is kept as Base64 of DPAPI ciphertext for the current Windows user. Save writes every property,
 * not just the changed ones.
 */
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelemedicineDicomListener.Properties
{
    /// <summary>
    /// The program's user settings. Archives, query servers and secondary AE titles are kept as JSON
    /// in string settings and read back through the typed properties.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so indexer access is locked across threads; this single
        /// Default instance is shared by every caller.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Id is the dictionary key in both server lists, so it must stay the same for a save to
        /// replace an entry rather than add one.
        /// </summary>
        public class PacsServer
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Domain { get; set; }
            public int Port { get; set; }
            public string CalledAe { get; set; }
            public string CallingAe { get; set; }
            public bool UseTls { get; set; }
            public Guid VersionId { get; set; }

            /// <summary>
            /// Example: Name "Main", CalledAe "PACS", Domain "host" and Port 104 give "Main
            /// (PACS@host:104)".
            /// </summary>
            public override string ToString() => $"{Name} ({CalledAe}@{Domain}:{Port})";
        }

        public class SecondaryAeTitle
        {
            public bool IsAutoExchangeEnabled { get; set; }
            /// <summary>
            /// Starts as an empty list, not null, so new entries and JSON that lacks this property
            /// still give a usable list.
            /// </summary>
            public List<Guid> AutoExchangeDestinations { get; set; } = new List<Guid>();
        }

        /// <summary>
        /// The sign-in form stores this trimmed; IsReadyForAuthentication treats a blank value as
        /// not set.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ApiUsername { get => (string)this[nameof(ApiUsername)]; set => this[nameof(ApiUsername)] = value; }

        /// <summary>
        /// The account password, protected for the current user.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ApiPassword { get => (string)this[nameof(ApiPassword)]; set => this[nameof(ApiPassword)] = value; }

        /// <summary>
        /// Reverses SetApiPassword: Base64 decode, DPAPI unprotect for the current Windows user,
        /// then UTF-8 decode. Empty stays empty. A value that is not valid Base64, or that was
        /// protected by another user, throws.
        /// </summary>
        public string GetApiPassword() => string.IsNullOrEmpty(ApiPassword) ? ""
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ApiPassword), null, DataProtectionScope.CurrentUser));

        /// <summary>
        /// An empty password is stored as empty rather than as ciphertext, which makes
        /// IsReadyForAuthentication report not ready. This only assigns the setting; Save must
        /// still be called to persist it.
        /// </summary>
        public void SetApiPassword(string password) => ApiPassword = string.IsNullOrEmpty(password) ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

        [UserScopedSetting, DefaultSettingValue("00000000-0000-0000-0000-000000000000")]
        public Guid ApiUploadExchangeGroupId { get => (Guid)this[nameof(ApiUploadExchangeGroupId)]; set => this[nameof(ApiUploadExchangeGroupId)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ApiUploadExchangeGroupCorporate { get => (bool)this[nameof(ApiUploadExchangeGroupCorporate)]; set => this[nameof(ApiUploadExchangeGroupCorporate)] = value; }

        [UserScopedSetting, DefaultSettingValue("{}")]
        public string ApiSecondaryAeTitles_JSON { get => (string)this[nameof(ApiSecondaryAeTitles_JSON)]; set => this[nameof(ApiSecondaryAeTitles_JSON)] = value; }

        /// <summary>
        /// The getter returns a new dictionary on each call, so edits to it do nothing until it is
        /// assigned back; the setter does not Save.
        /// </summary>
        public Dictionary<string, SecondaryAeTitle> ApiSecondaryAeTitles
        {
            get => FromJson<Dictionary<string, SecondaryAeTitle>>(ApiSecondaryAeTitles_JSON);
            set => ApiSecondaryAeTitles_JSON = JsonSerializer.Serialize(value);
        }

        [UserScopedSetting, DefaultSettingValue("{}")]
        public string PacsServers_JSON { get => (string)this[nameof(PacsServers_JSON)]; set => this[nameof(PacsServers_JSON)] = value; }

        /// <summary>
        /// Read-only view deserialized on every access; to change the list, use SavePacsServer or
        /// DeletePacsServer.
        /// </summary>
        public Dictionary<Guid, PacsServer> PacsServers => FromJson<Dictionary<Guid, PacsServer>>(PacsServers_JSON);

        /// <summary>
        /// Upserts by Id: an entry with the same Id is replaced, otherwise the server is added. The
        /// whole list is then rewritten and saved.
        /// </summary>
        public void SavePacsServer(PacsServer server) => Store(nameof(PacsServers_JSON), PacsServers, s => s[server.Id] = server);

        /// <summary>
        /// Removing an Id that is not there changes nothing, but the list is still reserialized and
        /// saved.
        /// </summary>
        public void DeletePacsServer(Guid id) => Store(nameof(PacsServers_JSON), PacsServers, s => s.Remove(id));

        [UserScopedSetting, DefaultSettingValue("{}")]
        public string QueryServers_JSON { get => (string)this[nameof(QueryServers_JSON)]; set => this[nameof(QueryServers_JSON)] = value; }

        /// <summary>
        /// Same storage pattern as PacsServers, kept in its own setting so the two lists never mix.
        /// </summary>
        public Dictionary<Guid, PacsServer> QueryServers => FromJson<Dictionary<Guid, PacsServer>>(QueryServers_JSON);

        public void SaveQueryServer(PacsServer server) => Store(nameof(QueryServers_JSON), QueryServers, s => s[server.Id] = server);

        public void DeleteQueryServer(Guid id) => Store(nameof(QueryServers_JSON), QueryServers, s => s.Remove(id));

        [UserScopedSetting, DefaultSettingValue("TELEMED_QR")]
        public string PACSScpAETitle { get => (string)this[nameof(PACSScpAETitle)]; set => this[nameof(PACSScpAETitle)] = value; }

        [UserScopedSetting, DefaultSettingValue("11115")]
        public int PACSScpPort { get => (int)this[nameof(PACSScpPort)]; set => this[nameof(PACSScpPort)] = value; }

        [UserScopedSetting, DefaultSettingValue("TELEMED")]
        public string DicomListener_AeTitle { get => (string)this[nameof(DicomListener_AeTitle)]; set => this[nameof(DicomListener_AeTitle)] = value; }

        /// <summary>
        /// IsReadyForDicomListening requires this to be above zero.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("11113")]
        public int DicomListener_Port { get => (int)this[nameof(DicomListener_Port)]; set => this[nameof(DicomListener_Port)] = value; }

        /// <summary>
        /// How often, in milliseconds, the upload worker looks for received files.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5000")]
        public int DicomListener_Timeout { get => (int)this[nameof(DicomListener_Timeout)]; set => this[nameof(DicomListener_Timeout)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PdfReports_ScanFolder { get => (string)this[nameof(PdfReports_ScanFolder)]; set => this[nameof(PdfReports_ScanFolder)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UploadImportedTimeRestrictionEnabled { get => (bool)this[nameof(UploadImportedTimeRestrictionEnabled)]; set => this[nameof(UploadImportedTimeRestrictionEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("2000-01-01T08:00:00")]
        public DateTime UploadImportedTimeFrom { get => (DateTime)this[nameof(UploadImportedTimeFrom)]; set => this[nameof(UploadImportedTimeFrom)] = value; }

        [UserScopedSetting, DefaultSettingValue("2000-01-01T18:00:00")]
        public DateTime UploadImportedTimeTo { get => (DateTime)this[nameof(UploadImportedTimeTo)]; set => this[nameof(UploadImportedTimeTo)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UploadImported_IsUnlocked { get => (bool)this[nameof(UploadImported_IsUnlocked)]; set => this[nameof(UploadImported_IsUnlocked)] = value; }

        [UserScopedSetting, DefaultSettingValue("TELEMED_MWL")]
        public string WML_DicomListener_AeTitle { get => (string)this[nameof(WML_DicomListener_AeTitle)]; set => this[nameof(WML_DicomListener_AeTitle)] = value; }

        [UserScopedSetting, DefaultSettingValue("11114")]
        public int WML_DicomListener_Port { get => (int)this[nameof(WML_DicomListener_Port)]; set => this[nameof(WML_DicomListener_Port)] = value; }

        [UserScopedSetting, DefaultSettingValue("US")]
        public string WML_Modality { get => (string)this[nameof(WML_Modality)]; set => this[nameof(WML_Modality)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LKCloud_Enabled { get => (bool)this[nameof(LKCloud_Enabled)]; set => this[nameof(LKCloud_Enabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LKCloud_UpdateEnabled { get => (bool)this[nameof(LKCloud_UpdateEnabled)]; set => this[nameof(LKCloud_UpdateEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("06:00:00")]
        public TimeSpan LKCloud_UpdateTime { get => (TimeSpan)this[nameof(LKCloud_UpdateTime)]; set => this[nameof(LKCloud_UpdateTime)] = value; }

        [UserScopedSetting, DefaultSettingValue("2000-01-01T00:00:00")]
        public DateTime LKCloud_LastUpdatedAt { get => (DateTime)this[nameof(LKCloud_LastUpdatedAt)]; set => this[nameof(LKCloud_LastUpdatedAt)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LKCloud_SubscriberKey { get => (string)this[nameof(LKCloud_SubscriberKey)]; set => this[nameof(LKCloud_SubscriberKey)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LKCloud_SiteServiceKey { get => (string)this[nameof(LKCloud_SiteServiceKey)]; set => this[nameof(LKCloud_SiteServiceKey)] = value; }

        /// <summary>
        /// Mono writes a setting that was never read as empty; reading each one first keeps its default.
        /// </summary>
        public override void Save()
        {
            // Assigning each value back through the indexer makes base.Save write the full set of
            // properties on every call.
            foreach (SettingsProperty property in Properties)
                this[property.Name] = this[property.Name];
            base.Save();
        }

        /// <summary>
        /// Null or whitespace gives new T() without calling the serializer. The JSON literal null
        /// also yields new T(). Malformed JSON throws JsonException.
        /// </summary>
        private static T FromJson<T>(string json) where T : new() => string.IsNullOrWhiteSpace(json) ? new T() : JsonSerializer.Deserialize<T>(json) ?? new T();

        /// <summary>
        /// The change is applied to a dictionary that the callers have just read from the typed
        /// property. It only takes effect once this method serializes it back under the setting
        /// name.
        /// </summary>
        private void Store(string name, Dictionary<Guid, PacsServer> servers, Action<Dictionary<Guid, PacsServer>> change)
        {
            change(servers);
            // Writes through the indexer by name, so the name must be a declared setting; an
            // unknown name throws SettingsPropertyNotFoundException.
            this[name] = JsonSerializer.Serialize(servers);
            // Saves at once, so every server edit is persisted together with any other pending
            // setting changes.
            Save();
        }
    }
}
