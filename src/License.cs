using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FENTAREN.Navisworks.ElementIdGrabber {

    /// <summary>
    /// Which tools a Gumroad product unlocks. A tool that no configured
    /// product claims is free.
    /// </summary>
    public sealed class LicenseProduct {
        public string Name;
        public string ProductId;
        public string BuyUrl;
        public Piece[] Unlocks;
        /// <summary>
        /// A ProductId equal to Placeholder counts as not configured, so that product unlocks
        /// nothing and Enforced ignores it.
        /// </summary>
        public bool Configured { get { return !string.IsNullOrEmpty(ProductId) && ProductId != LicenseCore.Placeholder; } }
    }

    /// <summary>One verified key and when it was last checked.</summary>
    public sealed class LicenseState {
        public string Key;
        public string ProductId;
        public string Product;
        public string Email;          // masked: a***@domain.com
        public bool Ok;
        public long VerifiedAt;       // last check (UTC ms)
        public long LastOkAt;         // last time it said yes
        public string LastError;
    }

    /// <summary>Decoded Gumroad verdict, separated from the network so it can be tested.</summary>
    public sealed class VerifyResult {
        public bool Ok;
        public bool Network;   // unreachable — keep the saved state, try again later
        public string Reason;
        public string Email;
        public string Product;
    }

    /// <summary>Rules with no network, registry or UI in them — testable directly.</summary>
    public static class LicenseCore {
        public const string Placeholder = "SET-ME-FROM-GUMROAD";
        public const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";
        public const int MaxActivations = 5;
        /// <summary>
        /// A key is re-verified once its last check is more than 7 days old. Offline use is allowed
        /// for 30 days from the later of its last success and last check.
        /// </summary>
        public static readonly TimeSpan Recheck = TimeSpan.FromDays(7);
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

        // Each product's Unlocks lists the pieces a key for it may run.
        public static readonly LicenseProduct[] Products = {
            new LicenseProduct {
                Name = "FENTAREN Element ID",
                ProductId = "YOUR-ELEMENT-ID-PRODUCT-ID",
                BuyUrl = "https://veltarex.gumroad.com/l/fentaren-element-id",
                Unlocks = new[] { Piece.ElementId }
            },
            new LicenseProduct {
                Name = "FENTAREN Section",
                ProductId = "YOUR-SECTION-PRODUCT-ID",
                BuyUrl = "https://veltarex.gumroad.com/l/fentaren-section",
                Unlocks = new[] { Piece.Section }
            },
            new LicenseProduct {
                Name = "FENTAREN Views",
                ProductId = "YOUR-VIEWS-PRODUCT-ID",
                BuyUrl = "https://veltarex.gumroad.com/l/fentaren-views",
                Unlocks = new[] { Piece.Views }
            },
            // Every managed tool: Element ID, Section, Views.
            new LicenseProduct {
                Name = "FENTAREN Navisworks Bundle",
                ProductId = "YOUR-BUNDLE-PRODUCT-ID",
                BuyUrl = "https://veltarex.gumroad.com/l/fentaren-navisworks",
                Unlocks = new[] { Piece.ElementId, Piece.Section, Piece.Views }
            }
        };

        /// <summary>
        /// HasAny checks pieces in this order and stops at the first one that is available.
        /// </summary>
        public static readonly Piece[] AllPieces = { Piece.ElementId, Piece.Section, Piece.Views };

        /// <summary>The tool name a piece is sold under — what the user recognises on checkout.</summary>
        public static string PieceName(Piece p) {
            switch (p) {
                case Piece.Section: return "FENTAREN Section";
                case Piece.ElementId: return "FENTAREN Element ID";
                // Every value other than Section and ElementId, including Views, falls to this
                // name.
                default: return "FENTAREN Views";
            }
        }

        public const string SupportUrl = "https://veltarex.com/navisworks-tools";
        public const int TrialDays = 30;

        /// <summary>True once some configured product unlocks the piece, so a
        /// missing id can never hide a feature from someone who paid.</summary>
        public static bool Enforced(Piece p) {
            // Enforcement is decided per piece. A piece that no configured product lists is always
            // unlocked.
            return Products.Any(x => x.Configured && x.Unlocks.Contains(p));
        }

        public static string CleanKey(string key) {
            // Upper-casing means a key typed in any case matches the stored entry. Null becomes
            // "".
            return (key ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Gumroad keys are four 8-character hex blocks. Checked locally first so a
        /// mistyped key gets a useful message rather than a network round trip.
        /// </summary>
        public static bool LooksLikeKey(string key) {
            string[] parts = CleanKey(key).Split('-');
            // The key must be four blocks of exactly 8 hex digits. Any other count of dashes or
            // block length fails before a request is sent.
            return parts.Length == 4 && parts.All(s => s.Length == 8 && s.All(Uri.IsHexDigit));
        }

        /// <summary>a***@domain.com — enough to recognise the account on screen.</summary>
        public static string MaskEmail(string email) {
            string e = email ?? "";
            int at = e.IndexOf('@');
            return at < 1 ? "" : e[0] + "***" + e.Substring(at);
        }

        private static object Get(IDictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        private static bool Truthy(object v) {
            // A JSON bool is used as it is, and null is false.
            if (v is bool) return (bool)v;
            if (v == null) return false;
            string s = v as string;
            // Any non-string, non-bool value, such as a number, counts as true. A string is true
            // unless it is empty or exactly "false".
            return s == null || (s.Length != 0 && s != "false");
        }

        private static bool HasValue(object v) {
            string s = v as string;
            // The value must be present, and if it is a string it must not be empty.
            return v != null && (s == null || s.Length != 0);
        }

        /// <summary>Judge a decoded response. Pure, so the rules are testable without Gumroad.</summary>
        public static VerifyResult Evaluate(IDictionary<string, object> response, bool activating) {
            IDictionary<string, object> p;
            // A missing success flag and a missing purchase object are both treated as "not
            // found". The server's own message is preferred when there is one.
            if (response == null || !Truthy(Get(response, "success")) ||
                (p = Get(response, "purchase") as IDictionary<string, object>) == null) {
                return new VerifyResult { Reason = Get(response, "message") as string ?? "That license key was not found." };
            }
            if (Truthy(Get(p, "refunded"))) return new VerifyResult { Reason = "This purchase was refunded." };
            if (Truthy(Get(p, "chargebacked"))) return new VerifyResult { Reason = "This purchase was charged back." };
            // A dispute blocks the key only while it has not been won.
            if (Truthy(Get(p, "disputed")) && !Truthy(Get(p, "dispute_won"))) return new VerifyResult { Reason = "This purchase is disputed." };
            if (HasValue(Get(p, "subscription_ended_at"))) return new VerifyResult { Reason = "This subscription has ended." };
            if (HasValue(Get(p, "subscription_failed_at"))) return new VerifyResult { Reason = "The subscription payment failed. Update it on Gumroad." };
            object uses = Get(response, "uses");
            // The count is checked only when activating, because only that request raises it. Uses
            // above 5 means this was at least the sixth activation.
            if (activating && uses != null && Convert.ToInt32(uses) > MaxActivations) {
                return new VerifyResult { Reason = "This key is already active on " + MaxActivations +
                                                   " computers. Remove it from one you no longer use, or contact support to move it." };
            }
            return new VerifyResult {
                Ok = true, Reason = "",
                Email = MaskEmail(Get(p, "email") as string),
                Product = Get(p, "product_name") as string ?? ""
            };
        }

        /// <summary>True while a key has verified recently or within the grace window.</summary>
        public static bool IsGood(LicenseState s, long nowMs) {
            if (s == null || !s.Ok || string.IsNullOrEmpty(s.Key))
                return false;
            // Time is measured from the later of the two stamps. Exactly 30 days is still good.
            return nowMs - Math.Max(s.LastOkAt, s.VerifiedAt) <= (long)OfflineGrace.TotalMilliseconds;
        }

        public static bool Unlocked(Piece piece, IEnumerable<LicenseState> keys, long nowMs) {
            if (!Enforced(piece))
                return true;
            foreach (LicenseState s in keys ?? Enumerable.Empty<LicenseState>()) {
                // A stored key is matched to its product by ProductId. A key whose product is no
                // longer configured unlocks nothing.
                LicenseProduct p = Products.FirstOrDefault(x => x.Configured && x.ProductId == s.ProductId);
                if (p != null && p.Unlocks.Contains(piece) && IsGood(s, nowMs))
                    return true;
            }
            return false;
        }

        private const long DayMs = 24L * 60 * 60 * 1000;

        /// <summary>Whole days a trial has left, counted up; -1 while no trial has been started.</summary>
        public static int TrialDaysLeft(long startMs, long nowMs) {
            // Zero or a negative start means no trial has begun.
            if (startMs <= 0)
                return -1;
            // A start in the future counts as no time used.
            long used = Math.Max(0, nowMs - startMs);
            long remainingMs = (long)TimeSpan.FromDays(TrialDays).TotalMilliseconds - used;
            // With 29.5 days left this reports 30, and with 0.1 days left it reports 1.
            return remainingMs <= 0 ? 0 : (int)((remainingMs + DayMs - 1) / DayMs); // round up: day 1 of 30 is not 0
        }

        public static bool TrialActive(long startMs, long nowMs) {
            return TrialDaysLeft(startMs, nowMs) > 0;
        }

        /// <summary>Licensed wins; an unexpired trial stands in for a licence.</summary>
        public static bool Unlocked(Piece piece, IEnumerable<LicenseState> keys, long nowMs, long trialStartMs) {
            return Unlocked(piece, keys, nowMs) || TrialActive(trialStartMs, nowMs);
        }

        /// <summary>True once a key was last checked more than a week ago.</summary>
        public static bool NeedsRecheck(LicenseState s, long nowMs) {
            // Strictly more than 7 days since VerifiedAt. Every attempt, including a failed one,
            // advances VerifiedAt.
            return s != null && !string.IsNullOrEmpty(s.Key) && nowMs - s.VerifiedAt > (long)Recheck.TotalMilliseconds;
        }

        /// <summary>The state a recheck should store. A network failure only advances the clock.</summary>
        public static LicenseState AfterRecheck(LicenseState s, VerifyResult r, long nowMs) {
            // This builds a copy so the caller's state is not changed. VerifiedAt is always set to
            // now.
            LicenseState next = new LicenseState {
                Key = s.Key, ProductId = s.ProductId, Product = s.Product,
                Email = s.Email, Ok = s.Ok, VerifiedAt = nowMs, LastOkAt = s.LastOkAt, LastError = s.LastError
            };
            // On a network failure, Ok and LastOkAt stay as they were; only the error is recorded.
            if (r.Network) {
                next.LastError = r.Reason;
                return next;
            }
            // A definite no clears Ok but keeps LastOkAt.
            if (!r.Ok) {
                next.Ok = false;
                next.LastError = r.Reason;
                return next;
            }
            next.Ok = true;
            next.LastOkAt = nowMs;
            next.LastError = "";
            // If the server sent no email, the saved masked email is kept.
            if (!string.IsNullOrEmpty(r.Email))
                next.Email = r.Email;
            return next;
        }
    }

    /// <summary>
    /// The one place that knows which licences this machine holds.
    ///
    /// The keys live in a file under %APPDATA%, so a key left over from an
    /// uninstall still works when the plugin returns.
    /// </summary>
    internal static class License {
        /// <summary>
        /// Gate guards _keys. Load and Save are only called while holding it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// This stays null until the first Load, and then the list is read from disk only once per
        /// process.
        /// </summary>
        private static List<LicenseState> _keys;
        private const string TrialKey = @"Software\JalbeRel Tech\Navisworks Tools";
        public static event EventHandler Changed;

        /// <summary>
        /// Kept under %APPDATA% rather than the plugin folder, so an update
        /// that rewrites the plugin folder leaves it alone.
        /// </summary>
        private static string FilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "Licenses.json"); }
        }

        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        public static IReadOnlyList<LicenseState> Keys {
            get {
                lock (Gate) {
                    Load();
                    // A copy is returned so callers can iterate outside the lock.
                    return _keys.ToList();
                }
            }
        }

        public static bool Has(Piece p) {
            // Has counts an active trial; Owned counts licences only.
            return LicenseCore.Unlocked(p, Keys, Now, TrialStart(p));
        }

        public static bool HasAny() {
            return LicenseCore.AllPieces.Any(Has);
        }

        public static bool Owned(Piece p) {
            return LicenseCore.Unlocked(p, Keys, Now);
        }

        /// <summary>Days left on a piece's 30-day trial; -1 when it has not been started.</summary>
        public static int TrialDaysLeft(Piece p) {
            return LicenseCore.TrialDaysLeft(TrialStart(p), Now);
        }

        // Where a trial started. It is kept both in %APPDATA% and in the
        // registry, and the earliest start of the two wins.
        private static string TrialFile {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAREN", "Trials.txt"); }
        }

        public static long TrialStart(Piece p) {
            long best = 0;
            // The earliest positive start across both stores wins. Zero means no trial was found.
            Action<long> consider = v => { if (v > 0 && (best == 0 || v < best)) best = v; };
            try {
                if (File.Exists(TrialFile)) {
                    foreach (string line in File.ReadAllLines(TrialFile)) {
                        long v;
                        // Lines take the form "Piece=ms". Including "=" in the prefix stops one
                        // piece name from matching a longer name that starts the same way.
                        if (line.StartsWith(p.ToString() + "=", StringComparison.Ordinal) &&
                            long.TryParse(line.Substring(p.ToString().Length + 1), out v))
                            consider(v);
                    }
                }
            } catch { }
            try {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(TrialKey)) {
                    object o = k == null ? null : k.GetValue("Trial" + p.ToString());
                    long v;
                    if (o != null && long.TryParse(o.ToString(), out v)) consider(v);
                }
            } catch { }
            return best;
        }

        public static void StartTrial(Piece p) {
            // An existing trial is never restarted, but Changed is still raised.
            if (TrialStart(p) > 0) {
                Raise();
                return;
            }
            long now = Now;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(TrialFile));
                // Any old line for this piece is dropped while the lines for other pieces are
                // kept.
                List<string> lines = File.Exists(TrialFile)
                    ? File.ReadAllLines(TrialFile).Where(l => !l.StartsWith(p.ToString() + "=", StringComparison.Ordinal)).ToList()
                    : new List<string>();
                lines.Add(p.ToString() + "=" + now);
                File.WriteAllLines(TrialFile, lines);
            } catch { }
            try {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(TrialKey))
                    if (k != null) k.SetValue("Trial" + p.ToString(), now.ToString(), Microsoft.Win32.RegistryValueKind.String);
            } catch { }
            Raise();
        }

        private static void Load() {
            if (_keys != null)
                return;
            try {
                // A null result or a read or parse failure gives an empty list. Nothing is written
                // back until Save runs.
                _keys = File.Exists(FilePath)
                    ? new JavaScriptSerializer().Deserialize<List<LicenseState>>(File.ReadAllText(FilePath)) ?? new List<LicenseState>()
                    : new List<LicenseState>();
            } catch {
                _keys = new List<LicenseState>();
            }
        }

        private static void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole list is serialized and the file is overwritten.
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(_keys));
            } catch { }
        }

        private static void Raise() {
            // Exceptions from subscribers are swallowed so they cannot break the caller.
            try { if (Changed != null) Changed(null, EventArgs.Empty); } catch { }
        }

        private static VerifyResult Verify(string productId, string key, bool activating) {
            HttpWebRequest req;
            byte[] data;
            string json;
            try {
                // .NET 4.x defaults to SSL3/TLS1.0, which Gumroad refuses.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                req = (HttpWebRequest)WebRequest.Create(LicenseCore.VerifyUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 15000;
                // Only an activation counts against the key's uses; a recheck does not.
                data = Encoding.UTF8.GetBytes("product_id=" + Uri.EscapeDataString(productId) +
                                              "&license_key=" + Uri.EscapeDataString(key) +
                                              "&increment_uses_count=" + (activating ? "true" : "false"));
                using (Stream body = req.GetRequestStream())
                    body.Write(data, 0, data.Length);
                try {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                        json = sr.ReadToEnd();
                } catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode < HttpStatusCode.InternalServerError) {
                    // Gumroad answers a bad key with 404 but a body that says why.
                    using (StreamReader sr = new StreamReader(((HttpWebResponse)ex.Response).GetResponseStream()))
                        json = sr.ReadToEnd();
                }
                return LicenseCore.Evaluate(new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>, activating);
            } catch (Exception) {
                // Every failure here, including a response that cannot be parsed, is reported as a
                // network problem, so a recheck keeps the saved state.
                return new VerifyResult { Network = true, Reason = "Couldn't reach Gumroad. Check the internet connection (or proxy) and try again." };
            }
        }

        public static Task<VerifyResult> ActivateAsync(string rawKey) {
            return Task.Run(() => {
                string key = LicenseCore.CleanKey(rawKey);
                if (key.Length == 0)
                    return new VerifyResult { Reason = "Paste your license key first." };
                // This message is returned only if no product is configured. Otherwise the last
                // rejection is returned.
                VerifyResult last = new VerifyResult { Reason = "None of the FENTAREN Navisworks products are set up for keys yet." };
                foreach (LicenseProduct p in LicenseCore.Products.Where(x => x.Configured)) {
                    VerifyResult r = Verify(p.ProductId, key, true);
                    // A network failure stops the loop, so the remaining products are not tried.
                    if (r.Network)
                        return r;
                    if (!r.Ok) {
                        last = r;
                        continue;           // may be a key for another product — try the rest
                    }
                    long now = Now;
                    lock (Gate) {
                        Load();
                        // Re-activating the same key replaces its old entry instead of adding a
                        // second one.
                        _keys.RemoveAll(k => k.Key == key);
                        _keys.Add(new LicenseState {
                            Key = key, ProductId = p.ProductId, Product = p.Name, Email = r.Email,
                            Ok = true, VerifiedAt = now, LastOkAt = now, LastError = ""
                        });
                        Save();
                    }
                    Raise();
                    r.Product = p.Name;
                    return r;
                }
                return last;
            });
        }

        public static void Remove(string key) {
            lock (Gate) {
                Load();
                _keys.RemoveAll(k => k.Key == key);
                Save();
            }
            Raise();
        }

        /// <summary>
        /// Re-verify whatever is due. Asynchronous and best-effort: the caller
        /// never waits on (or is blocked by) the network, and a dead connection
        /// only moves the verified-at clock so it is not retried on every call.
        /// </summary>
        public static void RecheckIfStale(bool force = false) {
            List<LicenseState> due;
            lock (Gate) {
                Load();
                // The due list is taken under the lock, and the network calls run outside it.
                due = _keys.Where(k => force || LicenseCore.NeedsRecheck(k, Now)).ToList();
            }
            if (due.Count == 0)
                return;
            Task.Run(() => {
                foreach (LicenseState k in due) {
                    VerifyResult r = Verify(k.ProductId, k.Key, false);
                    LicenseState next = LicenseCore.AfterRecheck(k, r, Now);
                    lock (Gate) {
                        // The entry is looked up again by key because it may have been removed or
                        // replaced during the request. A removed key is not added back.
                        int i = _keys.FindIndex(x => x.Key == k.Key);
                        if (i >= 0) _keys[i] = next;
                        Save();
                    }
                }
                // Changed is raised once, after every due key has been rechecked.
                Raise();
            });
        }
    }
}
