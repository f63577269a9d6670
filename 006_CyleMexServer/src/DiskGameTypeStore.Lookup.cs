/*
 * Keeps the disk record of uploaded game types. It holds an index of entries keyed by hex hash,
 * whose state string is "accepted", "held" or "rejected", with package files under packages/ and
 * quarantine/, block sets, and cached loaded and listed views. Lookup checks a hash against the
 * blocked set, then the curated list, then the index. Set, Promote, Publish and Renew each change
 * an entry, move or delete its file, reset listed, save the index and write an audit line.
 * StalePublished finds published types validated under another base or server version, and Renew
 * records what validating them again gave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GameCommons.CustomContent;
using Newtonsoft.Json.Linq;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    public sealed partial class DiskGameTypeStore
    {
        /// <summary>
        /// A blocked hash wins even over a curated type, and curated types are answered without
        /// reading the index. The out entry is null for Blocked and for Unknown.
        /// </summary>
        public StoredState Lookup(Hash32 hash, out StoredGameType entry)
        {
            entry = null;
            if (blockedPackages.Contains(hash)) return StoredState.Blocked;
            entry = curated.FirstOrDefault(c => c.Hash == hash);
            if (entry != null) return StoredState.Accepted;
            string hex = hash.ToHex();
            if (!index.TryGetValue(hex, out Entry e)) return StoredState.Unknown;
            // An operator's approval lets a held type through on its next lookup.
            if (e.State == "held" && approved.Contains(hash)) Promote(hash, e);
            // After a successful Promote the state is "accepted", so the same call falls through
            // and loads the package. Any state other than held maps to Rejected, and the entry is
            // built from index fields alone, with no package loaded.
            if (e.State != "accepted")
            {
                entry = new StoredGameType
                {
                    State = e.State == "held" ? StoredState.Held : StoredState.Rejected, Report = e.Report,
                    Ref = new GameTypeRef { ContentHash = hash, Name = e.Name, Author = e.Author, Version = e.Version },
                };
                return entry.State;
            }
            // An accepted index entry whose package Load can't produce reads as Unknown. Otherwise
            // the report and publication fields are copied from the index onto the loaded entry.
            entry = Load(hash, "packages");
            if (entry == null) return StoredState.Unknown;
            entry.Report = e.Report;
            entry.Published = e.Published;
            entry.PublishedAt = e.PublishedAt;
            entry.PublisherName = e.PublisherName;
            entry.PublisherKey = e.PublisherKey;
            return StoredState.Accepted;
        }

        /// <summary>
        /// A package counts as blocked if its own hash or any of its image hashes is on a block
        /// list.
        /// </summary>
        public bool IsBlocked(Hash32 hash, IEnumerable<Hash32> images)
            => blockedPackages.Contains(hash) || images.Any(blockedImages.Contains);

        public void Reject(PackageSnapshot package, Uploader uploader, string report) => Set(package, uploader, "rejected", report);

        /// <summary>
        /// An approved hash skips quarantine and goes straight to Accept, carrying the reason
        /// along.
        /// </summary>
        public void Hold(PackageSnapshot package, Uploader uploader, string reason)
        {
            if (approved.Contains(package.Hash)) Accept(package, null, uploader, reason);
            else Set(package, uploader, "held", reason);
        }

        /// <summary>Rejected and held uploads wait in quarantine with their report.</summary>
        private void Set(PackageSnapshot package, Uploader uploader, string state, string report)
        {
            // A blocked hash is left as it is: no quarantine copy, no index change and no audit
            // line.
            if (blockedPackages.Contains(package.Hash)) return;
            Quarantine(package, report);
            string hex = package.Hash.ToHex();
            // The packages/ copy is deleted after quarantining, so a type that was accepted and is
            // now held or rejected can no longer be loaded from packages/.
            TryDelete(Path.Combine(root, "packages", hex + ".nqgt"));
            Entry e = EntryFor(package, uploader, state, report);
            // Held and rejected types are never left published. Dropping the loaded entry and
            // resetting listed removes this hash from the cached views.
            e.Published = false;
            index[hex] = e;
            loaded.Remove(package.Hash);
            listed = null;
            SaveIndex();
            Audit(state, package.Hash, e.UploaderKey, e.UploaderAddress, FirstLine(report));
        }

        /// <summary>
        /// Writes the packages/ copy before deleting the quarantine file. With no quarantine file
        /// it returns early and the entry stays held.
        /// </summary>
        private void Promote(Hash32 hash, Entry e)
        {
            string hex = hash.ToHex();
            string held = Path.Combine(root, "quarantine", hex + ".nqgt");
            if (!File.Exists(held)) return;
            AtomicWrite(Path.Combine(root, "packages", hex + ".nqgt"), File.ReadAllBytes(held));
            TryDelete(held);
            e.State = "accepted";
            listed = null;
            SaveIndex();
            Audit("approved", hash, e.UploaderKey, e.UploaderAddress, "");
        }

        /// <summary>The index entry for a stored upload: the existing one (keeping its history) or a new one.</summary>
        private Entry EntryFor(PackageSnapshot package, Uploader uploader, string state, string report)
        {
            // Upload time and uploader identity are set only when the entry is new, so a re-upload
            // keeps the first uploader. State, manifest fields, size, report and the validation
            // stamp are overwritten on every call, and null manifest fields become empty strings.
            if (!index.TryGetValue(package.Hash.ToHex(), out Entry e))
            {
                e = new Entry
                {
                    UploadedAt = DateTime.UtcNow, UploaderKey = uploader.Key.ToString(),
                    UploaderAddress = uploader.Address?.ToString() ?? "", UploaderName = uploader.Name,
                };
            }
            e.State = state;
            e.Name = package.Manifest.Name ?? "";
            e.Author = package.Manifest.Author ?? "";
            e.Version = package.Manifest.Version ?? "";
            e.Bytes = package.ToArchive().Length;
            e.LastUsedAt = DateTime.UtcNow;
            e.Report = Clip(report, 4000);
            e.ValidatedBase = baseHash.ToHex();
            e.ValidatedVersion = serverVersion;
            return e;
        }

        public void Publish(Hash32 hash, Uploader publisher)
        {
            // Only an accepted, unpublished entry whose package still loads is published. Every
            // other case returns without saving or auditing.
            if (!index.TryGetValue(hash.ToHex(), out Entry e) || e.State != "accepted" || e.Published) return;
            StoredGameType stored = Load(hash, "packages");
            if (stored == null) return;
            // Publication times only move forward, so the newest-first order is stable.
            DateTime now = DateTime.UtcNow;
            // Worked example: with lastPublishedAt at tick 1000 and now at tick 1000 or earlier,
            // the new time is tick 1001, so every PublishedAt stays distinct and increasing.
            lastPublishedAt = now > lastPublishedAt ? now : lastPublishedAt.AddTicks(1);
            e.Published = true;
            e.PublishedAt = lastPublishedAt;
            e.PublisherKey = publisher.Key.ToString();
            e.PublisherAddress = publisher.Address?.ToString() ?? "";
            e.PublisherName = publisher.Name;
            // An existing listing is kept. A listing is built from the loaded package only when
            // the entry has none.
            e.Listing = e.Listing ?? Listing.Of(stored.WithListing());
            listed = null;
            SaveIndex();
            Audit("published", hash, e.PublisherKey, e.PublisherAddress, e.Name);
        }

        /// <summary>Published types validated under another base or server version.</summary>
        public IReadOnlyList<PackageSnapshot> StalePublished()
        {
            var stale = new List<PackageSnapshot>();
            foreach (var kv in index)
            {
                Entry e = kv.Value;
                // Entries whose stored base hash and server version both match the current ones
                // are skipped. Keys that don't parse and packages that don't load are left out of
                // the result.
                if (e.State != "accepted" || !e.Published) continue;
                if (e.ValidatedBase == baseHash.ToHex() && e.ValidatedVersion == serverVersion) continue;
                if (Hash32.TryParseHex(kv.Key, out Hash32 hash) && Load(hash, "packages") is { } stored) stale.Add(stored.Package);
            }
            return stale;
        }

        /// <summary>The outcome of validating a published type again: kept (and its listing refreshed), or taken off.</summary>
        public void Renew(PackageSnapshot package, GameTypeSummary summary, bool accepted, string report)
        {
            string hex = package.Hash.ToHex();
            // A hash with no index entry is ignored, with no save and no audit.
            if (!index.TryGetValue(hex, out Entry e)) return;
            if (accepted)
            {
                // On success the validation stamp, report and listing are refreshed, and the
                // loaded cache gets the new summary.
                e.ValidatedBase = baseHash.ToHex();
                e.ValidatedVersion = serverVersion;
                e.Report = Clip(report, 4000);
                var stored = new StoredGameType { Package = package, Summary = summary, State = StoredState.Accepted, Report = e.Report }.WithListing();
                e.Listing = Listing.Of(stored);
                loaded[package.Hash] = stored;
            }
            else
            {
                // On failure the type is quarantined, its packages/ file is deleted, and it
                // becomes rejected and unpublished, which takes it out of the listing.
                log.Warn($"game type {package.Hash.Short} no longer passes on this build: {FirstLine(report)}");
                Quarantine(package, report);
                TryDelete(Path.Combine(root, "packages", hex + ".nqgt"));
                e.State = "rejected";
                e.Published = false;
                e.Report = Clip(report, 4000);
                loaded.Remove(package.Hash);
            }
            listed = null;
            SaveIndex();
            Audit(accepted ? "renewed" : "renewal failed", package.Hash, e.UploaderKey, e.UploaderAddress, FirstLine(report));
        }

        /// <summary>One report per reporter and type counts; true when this one did.</summary>
        public bool Report(Hash32 hash, Uploader reporter, ReportReason reason, string text)
        {
            // The reporter set for each hash compares key strings ordinally. A repeat report by
            // the same key for the same hash returns false before anything is written.
            if (!reporters.TryGetValue(hash, out var who)) reporters[hash] = who = new HashSet<string>(StringComparer.Ordinal);
            if (!who.Add(reporter.Key.ToString())) return false;
            index.TryGetValue(hash.ToHex(), out Entry e);
            // The type name comes from the index entry, then from a curated type, then falls back
            // to empty. The uploader key is empty for hashes with no index entry.
            AppendLine("reports.jsonl", new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), ["hash"] = hash.ToHex(),
                ["type"] = e?.Name ?? curated.FirstOrDefault(c => c.Hash == hash)?.Ref.Name ?? "", ["reason"] = reason.ToString(),
                ["reporterName"] = reporter.Name, ["reporterKey"] = reporter.Key.ToString(),
                ["text"] = Clip(text, 256), ["uploaderKey"] = e?.UploaderKey ?? "",
            });
            return true;
        }

        /// <summary>Curated types by name, then published ones newest first, from the index alone.</summary>
        private List<StoredGameType> BuildListed()
        {
            // Curated types are filtered through NotBlocked, and their names sort without regard
            // to case.
            var rows = curated.Where(NotBlocked).OrderBy(c => c.Ref.Name, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var kv in index.Where(kv => kv.Value.State == "accepted" && kv.Value.Published).OrderByDescending(kv => kv.Value.PublishedAt))
            {
                // Index keys that don't parse as hex are skipped, and so are blocked hashes.
                if (!Hash32.TryParseHex(kv.Key, out Hash32 hash) || blockedPackages.Contains(hash)) continue;
                Entry e = kv.Value;
                // A missing listing is built once from the package and kept on the entry, so later
                // builds don't load the package again. A type whose package won't load gets no
                // row.
                if (e.Listing == null && Load(hash, "packages") is { } stored) e.Listing = Listing.Of(stored.WithListing());
                if (e.Listing == null) continue;
                rows.Add(new StoredGameType
                {
                    State = StoredState.Accepted, Published = true, PublishedAt = e.PublishedAt, PublisherName = e.PublisherName,
                    PublisherKey = e.PublisherKey, Ref = e.Listing.ToRef(hash), Description = e.Listing.Description,
                });
            }
            return rows;
        }
    }
}
