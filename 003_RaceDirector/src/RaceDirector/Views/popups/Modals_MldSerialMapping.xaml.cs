/*
 * Builds a table that binds each imported profile role either to one of the connected MLD modules
 * or to no module. It lets the user flash a module to identify it and turns the choices into a
 * role-to-unit dictionary. The constructor creates one target list shared by all rows, with the
 * "don't use" entry first and then one entry per connected unit. Each row's default target is
 * taken by position from the free units. Callers run TryCommit before reading Mapping, which is
 * filled only when no two rows pick the same module.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Views.popups;
using MLD = RaceDirector.Hardware.Miscellaneous.MLD;

/// <summary>
/// Maps the serial numbers of a loaded profile onto the MLD modules that are
/// connected right now.
/// </summary>
internal partial class Modals_MldSerialMapping : UserControl
{
    /// <summary>
    /// One row per profile role. Only SelectedTarget raises PropertyChanged, so the other
    /// properties must be set before the row is bound.
    /// </summary>
    public class MappingRow : INotifyPropertyChanged
    {
        private MappingTarget _selectedTarget;

        public string ProfileRoleId { get; set; }
        public string ImportedLabel { get; set; }
        public string ImportedDetail { get; set; }
        public List<MappingTarget> Targets { get; set; }

        public MappingTarget SelectedTarget
        {
            get => _selectedTarget;
            set
            {
                _selectedTarget = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedTarget"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class MappingTarget
    {
        public MldUnit Unit { get; set; }
        public string Label { get; set; }
    }

    private readonly MLD _device;

    public List<MappingRow> Rows { get; }
    public List<MappingTarget> ConnectedModules { get; }
    /// <summary>
    /// TryCommit fills this, keyed by profile role id. Roles left on "don't use" get no entry.
    /// </summary>
    public Dictionary<string, MldUnit> Mapping { get; } = new Dictionary<string, MldUnit>();

    public Modals_MldSerialMapping(MLD device,
                                   IList<string> profileRoles,
                                   IDictionary<string, string> unitNames,
                                   IDictionary<string, int> effectCounts,
                                   IList<MldUnit> connectedUnits,
                                   IList<MldUnit> freeUnits,
                                   string intro = null,
                                   string rowHeaderText = null,
                                   string targetHeaderText = null,
                                   string unusedLabel = null)
    {
        _device = device;

        // Targets shared by all rows: modules connected right now, plus
        // "don't use …" for profile roles without a module
        var targets = new List<MappingTarget> { new MappingTarget { Unit = null, Label = unusedLabel ?? "Don't use" } };
        // Index 0 is always the "don't use" entry, and the default selection below relies on that.
        targets.AddRange(connectedUnits.Select(u => new MappingTarget { Unit = u, Label = TargetLabel(u) }));
        // Lists the connected units only, without the "don't use" entry.
        ConnectedModules = targets.Where(t => t.Unit != null).ToList();

        // The n-th imported unit gets the n-th free module as its default
        // target
        Rows = profileRoles.Select((roleId, i) =>
        {
            string name = null;
            // A null dictionary or a missing key leaves name null, which later produces the
            // "Unnamed module n" label.
            unitNames?.TryGetValue(roleId, out name);
            int count = 0;
            effectCounts?.TryGetValue(roleId, out count);

            // For example, roles [A, B, C] with freeUnits [u2] give A the default u2 and give B
            // and C "don't use". Free units are matched to connected units by reference, so First
            // throws if a free unit is not one of the connectedUnits instances.
            var target = i < freeUnits.Count
                ? targets.First(t => ReferenceEquals(t.Unit, freeUnits[i]))
                : targets[0];

            return new MappingRow
            {
                ProfileRoleId = roleId,
                ImportedLabel = string.IsNullOrWhiteSpace(name) ? $"Unnamed module {i + 1}" : name,
                ImportedDetail = effectCounts is null ? null : $"{count} effect{(count == 1 ? "" : "s")}",
                Targets = targets,
                SelectedTarget = target
            };
        }).ToList();

        InitializeComponent();

        // Wording depends on the caller
        if (intro is not null) introText.Text = intro;
        if (rowHeaderText is not null) rowHeader.Text = rowHeaderText;
        if (targetHeaderText is not null) targetHeader.Text = targetHeaderText;
    }

    private static string ShortSerial(string serial, int length)
        => serial.Length <= length ? serial : serial.Substring(serial.Length - length);

    private static string TargetLabel(MldUnit unit)
    {
        // A module without a display name shows only the end of its serial number
        return string.IsNullOrEmpty(unit.DisplayName)
            ? "MLD …" + ShortSerial(unit.SerialNumber, 4)
            : $"{unit.DisplayName} (…{ShortSerial(unit.SerialNumber, 4)})";
    }

    private async void Identify(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is expected to be a MappingTarget. Anything else, or
        // the "don't use" entry, returns without action.
        var row = (sender as FrameworkElement)?.DataContext;
        var target = row as MappingTarget;

        if (target?.Unit is null) return;

        try
        {
            await _device.IdentifyUnit(target.Unit);
        }
        catch (Exception ex)
        {
            // The failure is only logged, so the modal stays open and the user sees no error.
            Logging.Error("Modals_MldSerialMapping: Identify failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Validates and stores the mapping: every imported unit has to be mapped
    /// onto a distinct connected module
    /// </summary>
    public bool TryCommit()
    {
        // Rows left on "don't use" are skipped, so any number of roles may stay unused.
        var rows = Rows.Where(r => r.SelectedTarget?.Unit is not null).ToList();
        // Compares the distinct selected units with the row count using MldUnit's default
        // equality. Choices u1, u2, u1 give 2 against 3, which is invalid.
        bool valid = rows.Select(r => r.SelectedTarget.Unit).Distinct().Count() == rows.Count;

        if (!valid)
        {
            errorText.Visibility = Visibility.Visible;
            // Mapping keeps its earlier contents when validation fails. The error text is not
            // hidden again here once shown.
            return false;
        }

        // Clearing first removes roles from a previous commit that are now unused.
        Mapping.Clear();
        foreach (var row in rows)
        {
            Mapping[row.ProfileRoleId] = row.SelectedTarget.Unit;
        }

        return true;
    }
}
