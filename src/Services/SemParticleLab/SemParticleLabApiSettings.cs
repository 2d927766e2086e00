/*
 * Resolves the analysis service's base URL from three sources in turn: a per-user JSON file under
 * the roaming application-data folder, then the app config key, then the built-in default. User
 * and config values are trimmed and stripped of trailing slashes. SaveBaseUrl loads the user file,
 * replaces only BaseUrl and writes the whole store back. Loading swallows every error and yields
 * an empty store.
 */
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace EVNERIA.Services.SemParticleLab
{
    internal static class SemParticleLabApiSettings
    {
        private const string UserFileName = "sem_particle_lab.json";

        internal const string DefaultBaseUrl = "https://particle-lab.example";

        internal static string BaseUrl
        {
            get
            {
                // LoadUser runs on every get, so each read of BaseUrl re-reads the user file and
                // sees a saved change at once.
                var u = LoadUser().BaseUrl;
                if (!string.IsNullOrWhiteSpace(u))
                    return u.Trim().TrimEnd('/');
                var env = ConfigurationManager.AppSettings["SemParticleLabBaseUrl"];
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim().TrimEnd('/');
                return DefaultBaseUrl;
            }
        }

        internal static bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);

        internal static void SaveBaseUrl(string baseUrl)
        {
            var data = LoadUser();
            // A blank argument is stored as empty, which makes the getter fall through to the
            // config key or the default, clearing the user override.
            data.BaseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? string.Empty
                : baseUrl.Trim().TrimEnd('/');
            SaveUser(data);
        }

        private static string UserPath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALVOFEN-LORVARA");
            // CreateDirectory does nothing when the folder exists, so both load and save can call
            // UserPath freely.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, UserFileName);
        }

        private sealed class UserStore
        {
            public string BaseUrl { get; set; } = string.Empty;
        }

        private static UserStore LoadUser()
        {
            try
            {
                string path = UserPath();
                if (!File.Exists(path))
                    return new UserStore();

                string json = File.ReadAllText(path);
                // A file holding the JSON literal null deserializes to null, so the fallback keeps
                // callers from ever seeing a null store.
                return JsonConvert.DeserializeObject<UserStore>(json) ?? new UserStore();
            }
            catch
            {
                return new UserStore();
            }
        }

        private static void SaveUser(UserStore data)
        {
            string json = JsonConvert.SerializeObject(data ?? new UserStore(), Formatting.Indented);
            // Unlike LoadUser, write failures are not caught and reach the caller of SaveBaseUrl.
            File.WriteAllText(UserPath(), json);
        }
    }
}
