/*
 * Keeps settings objects in memory, one per type and keyed by the type's short name, and persists
 * them together as one JSON object whose property names are those keys. Load must run first: it
 * records the path that every later save writes to, reads and optionally RSA-decrypts the file,
 * and rebuilds each entry by finding a type of that name in the executing assembly. Get returns
 * the stored object or a fresh default. AddOrUpdate stores a value and immediately rewrites the
 * whole file, encrypting it with the public key when one was given.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Extensions;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SelvaLin.Client.Service.Models
{
    /// <summary>
    /// A wrapper class which supports serializing/deserializing any object.
    /// </summary>
    public sealed class JsonProfile : IDisposable
    {
        private readonly ILogger<JsonProfile> logger;
        private readonly ConcurrentDictionary<string, object> profiles;
        /// <summary>
        /// Unnamed mutex, so it serializes file access only among threads using this same instance,
        /// not across processes.
        /// </summary>
        private readonly Mutex profileLock;
        private readonly string publicKey;
        private readonly string privateKey;
        /// <summary>
        /// Load sets this even when the file does not exist yet, so a later Save creates the file
        /// there.
        /// </summary>
        private string profilePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonProfile"/> class.
        /// </summary>
        public JsonProfile()
        {
            // GetRequiredService throws if no logger is registered, so the shared service provider
            // must be built before any instance is created.
            logger = CommonExtension.ServiceProvider.GetRequiredService<ILogger<JsonProfile>>();
            profiles = new ConcurrentDictionary<string, object>();
            profileLock = new Mutex();
        }

        /// <summary>
        /// With keys, the file is decrypted with the private key on load and encrypted with the
        /// public key on save; the parameterless constructor leaves both null, so the file is read
        /// and written as plain JSON.
        /// </summary>
        public JsonProfile(string publicKey, string privateKey)
            : this()
        {
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                throw new ArgumentNullException("publicKey");
            }

            if (string.IsNullOrWhiteSpace(privateKey))
            {
                throw new ArgumentNullException("privateKey");
            }

            this.publicKey = publicKey;
            this.privateKey = privateKey;
        }

        public void Dispose()
        {
            profileLock.Dispose();
        }

        /// <summary>
        /// Get value from dictionary by its class name.
        /// </summary>
        /// <typeparam name="TValue">The class type.</typeparam>
        /// <returns>An object of type <see cref="TValue"/>.</returns>
        public TValue Get<TValue>()
           where TValue : new()
        {
            if (profiles.TryGetValue(typeof(TValue).Name, out var value))
            {
                logger.LogInformation("Successfully get profile {name} from path {path}", typeof(TValue).Name, profilePath);
                return (TValue)value;
            }

            // The new default is not stored, so changes to it persist only if it is later passed
            // to AddOrUpdate.
            logger.LogInformation("Get default profile {name}", typeof(TValue));
            return new TValue();
        }

        /// <summary>
        /// Add or update value in dictionary by its class name.
        /// </summary>
        /// <typeparam name="TValue">The class type.</typeparam>
        /// <param name="value">An object of type <see cref="TValue"/>.</param>
        public void AddOrUpdate<TValue>(TValue value)
            where TValue : class
        {
            if (value != null)
            {
                // Replaces any earlier object with the same type name; a null value is ignored and
                // nothing is saved.
                profiles.AddOrUpdate(typeof(TValue).Name, value, (key, oldValue) => value);
                Save();
            }
        }

        /// <summary>
        /// Load <see cref="JsonProfile"/> from file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        public void Load<TObject>(string filePath)
            where TObject : class
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            profilePath = filePath;
            if (!File.Exists(profilePath))
            {
                // A missing file is not an error: a default TObject is registered under its type
                // name and nothing is read.
                var value = Activator.CreateInstance(typeof(TObject));
                profiles.AddOrUpdate(typeof(TObject).Name, value, (key, oldValue) => value);
                return;
            }

            var json = string.Empty;
            try
            {
                profileLock.WaitOne();
                try
                {
                    json = File.ReadAllText(profilePath);
                }
                catch (Exception e)
                {
                    logger.LogWarning("Fail to File.ReadAllText from {path}, exception: {ex}", profilePath, e.Message);
                    // The mutex is released here because the early return skips the release below.
                    profileLock.ReleaseMutex();
                    return;
                }
                profileLock.ReleaseMutex();
            }
            catch
            {

            }

            if (!string.IsNullOrEmpty(privateKey))
            {
                json = RsaHelper.DecryptData(json, privateKey);
            }

            ExtractJson(json);
        }

        private void Save()
        {
            try
            {
                profileLock.WaitOne();
            }
            catch
            {

            }

            try
            {
                // The whole dictionary is serialized, so every loaded or added profile is
                // rewritten together, e.g. {"UpdateFrequenceConfig": {...}}.
                var json = JsonConvert.SerializeObject(profiles, Formatting.Indented);
                if (!string.IsNullOrEmpty(publicKey))
                {
                    json = RsaHelper.EncryptData(json, publicKey, "UTF-8");
                }

                FileHelper.WriteAllText(profilePath, json, Encoding.UTF8);
                logger.LogInformation("Successfully save profile to {path}", profilePath);
            }
            catch (Exception ex)
            {
                logger.LogError("[Save] Exception={Exception}", ex.Message);
            }
            finally
            {
                profileLock.ReleaseMutex();
            }
        }

        private void ExtractJson(string json)
        {
            try
            {
                dynamic profilesModel = JsonConvert.DeserializeObject(json);
                foreach (dynamic profile in profilesModel)
                {
                    try
                    {
                        string className =  profile.Name;
                        // The type lookup ignores case, but the entry is stored under the name as
                        // spelled in the file, while Get looks up the exact short name; First
                        // throws when no type matches, and the catch below logs it so the
                        // remaining entries still load.
                        var type = AssemblyExtension.GetAssembly().GetTypes().First(t => t.Name.Equals(className, StringComparison.OrdinalIgnoreCase));
                        if (type == default)
                        {
                            continue;
                        }

                        try
                        {
                            JObject classObject = profile.Value;
                            var classValue = classObject.ToObject(type);
                            profiles.AddOrUpdate(className, classValue, (key, oldValue) => classValue);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex.Message);
            }
        }
    }
}
