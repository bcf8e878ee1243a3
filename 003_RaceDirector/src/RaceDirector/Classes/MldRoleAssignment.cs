using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceDirector.Classes
{
    // Matches connected MLD displays (roles) to their stored settings, pairs a vanished
    // role with a newly attached display, and remaps profile roles onto local roles.
    internal static class MldRoleAssignment
    {
        public static string NewRoleId() => Guid.NewGuid().ToString("N").Substring(0, 8);
        // ---- role takeover: unit swap at the same physical position ----
        //
        // Connected displays are "known" when a non-empty RoleId is stored for their
        // serial. Two subsets matter for takeover:
        //   Missing  - known roles whose serial is not currently connected
        //   Ambiguous - connected displays with no stored settings at all
        // When exactly one of each exists they pair 1:1 - the new unit inherits the
        // old one's role. Anything else is surfaced untouched for the user to resolve,
        // with a suggested mapping in order.
        public static MldUnitResolution ResolveUnits(
            IDictionary<string, MldUnitSettings> known,
            IEnumerable<string> connectedSerials)
        {
            var known_ = known ?? new Dictionary<string, MldUnitSettings>();
            var connected = (connectedSerials ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .ToList();

            var result = new MldUnitResolution();

            bool have_roles(string serial)
            {
                return known_.TryGetValue(serial, out var s)
                       && !string.IsNullOrEmpty(s?.RoleId);
            }

            result.MissingSerials.AddRange(
                known_.Where(kv => !string.IsNullOrEmpty(kv.Value?.RoleId)
                                   && !connected.Contains(kv.Key))
                      .Select(kv => kv.Key));

            // Connected with a settings object but without a RoleId.
            result.NewRoleSerials.AddRange(
                connected.Where(s => known_.ContainsKey(s) && !have_roles(s)));

            var ambiguous = connected.Where(s => !known_.ContainsKey(s)).ToList();
            if (ambiguous.Count == 0)
                return result;

            if (result.MissingSerials.Count == 0)
            {
                result.NewRoleSerials.AddRange(ambiguous);
            }
            else if (ambiguous.Count == 1 && result.MissingSerials.Count == 1)
            {
                result.Takeovers[ambiguous[0]] = result.MissingSerials[0];
            }
            else
            {
                result.AmbiguousSerials.AddRange(ambiguous);
                for (int i = 0; i < ambiguous.Count && i < result.MissingSerials.Count; i++)
                    result.SuggestedMapping[ambiguous[i]] = result.MissingSerials[i];
            }

            return result;
        }

        public static void ApplyTakeover(IDictionary<string, MldUnitSettings> settings, string oldSerial, string newSerial)
        {
            if (settings == null || !settings.TryGetValue(oldSerial, out var s) || s == null)
                return;
            settings.Remove(oldSerial);
            s.SerialNumber = newSerial;
            settings[newSerial] = s;
        }

        // ---- profile role remapping: move a profile onto comparable local screens ----
        //
        // Profile roles that already exist locally (exact role-id match) need no mapping.
        // The rest are paired by unit name; anything still unmatched is surfaced as
        // unmatched profile roles / free local roles for the user to wire explicitly.
        public static MldRoleMatch MatchProfileRoles(LedProfile profile, IList<MldRole> localRoles)
        {
            var match = new MldRoleMatch();
            var locals = localRoles?.Where(r => r != null && !string.IsNullOrEmpty(r.RoleId)).ToList()
                         ?? new List<MldRole>();
            var profileRoles = profile?.UnitEffects?
                                   .Where(kv => kv.Value != null)
                                   .Select(kv => kv.Key)
                                   .ToList()
                               ?? new List<string>();

            var used = new HashSet<string>(profileRoles.Where(id => locals.Any(r => r.RoleId == id)));

            foreach (var roleId in profileRoles.Where(id => !used.Contains(id)))
            {
                string name = null;
                profile.UnitNames?.TryGetValue(roleId, out name);
                var local = string.IsNullOrWhiteSpace(name)
                    ? null
                    : locals.FirstOrDefault(r => !used.Contains(r.RoleId) && NamesEqual(r.Name, name));

                if (local != null)
                {
                    match.ByName[roleId] = local.RoleId;
                    used.Add(local.RoleId);
                }
                else
                {
                    match.UnmatchedProfileRoles.Add(roleId);
                }
            }

            match.FreeLocalRoles.AddRange(locals.Where(r => !used.Contains(r.RoleId)).Select(r => r.RoleId));
            return match;
        }

        // Re-keys the profile's unit effects (and names) from profile roles to local roles.
        // A local name, when present, replaces the profile's name for that unit.
        public static void ApplyRoleMapping(LedProfile profile, IDictionary<string, string> profileToLocal, IDictionary<string, string> localNames)
        {
            if (profile?.UnitEffects == null || profileToLocal == null || profileToLocal.Count == 0)
                return;

            var moves = profileToLocal
                .Where(kv => profile.UnitEffects.ContainsKey(kv.Key))
                .Select(kv =>
                {
                    string name = null;
                    profile.UnitNames?.TryGetValue(kv.Key, out name);
                    if (localNames != null && localNames.TryGetValue(kv.Value, out var localName)
                        && !string.IsNullOrWhiteSpace(localName))
                        name = localName;
                    return (LocalRole: kv.Value, Effects: profile.UnitEffects[kv.Key], Name: name);
                })
                .ToList();

            foreach (var key in profileToLocal.Keys)
            {
                profile.UnitEffects.Remove(key);
                profile.UnitNames?.Remove(key);
            }

            foreach (var (localRole, effects, name) in moves)
            {
                profile.UnitEffects[localRole] = effects;
                if (name != null)
                {
                    if (profile.UnitNames == null)
                        profile.UnitNames = new Dictionary<string, string>();
                    profile.UnitNames[localRole] = name;
                }
            }
        }

        public static bool IsNameAvailable(string name, IEnumerable<MldRole> roles, string exceptRoleId)
        {
            if (string.IsNullOrWhiteSpace(name))
                return true;
            return roles == null
                   || !roles.Any(r => r != null && r.RoleId != exceptRoleId && NamesEqual(r.Name, name));
        }

        private static bool NamesEqual(string a, string b) =>
            !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
            && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
