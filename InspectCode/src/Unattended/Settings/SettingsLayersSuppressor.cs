/*
 * Removes settings mount points whose layer id or display name appears in the configured list of
 * disabled layers. For the given lifetime it also cancels any later addition of a matching mount
 * point. Nothing is done when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  [ShellComponent]
  public class SettingsLayersSuppressor
  {
    public SettingsLayersSuppressor([NotNull] Lifetime lifetime, [NotNull] IInspectCodeSettings settings,
      SettingsStorageMountPoints settingsStorageMountPoints)
    {
      if (settings.DisableSettingsLayers.Length == 0)
        return;
      var disabledLayers = new HashSet<string>(settings.DisableSettingsLayers);
      Func<ISettingsStorageMountPoint, bool> filter = mountPoint =>
      {
        string metadata;
        // A mount point matches if either its layer id or its display name is in the set. The
        // match is exact and case-sensitive, because the HashSet uses the default string comparer.
        if (mountPoint.Metadata.TryGet(UserFriendlySettingsLayers.LayerId, out metadata) &&
            disabledLayers.Contains(metadata))
          return true;
        if (mountPoint.Metadata.TryGet(UserFriendlySettingsLayers.DisplayName, out metadata) &&
            disabledLayers.Contains(metadata))
          return true;
        return false;
      };
      var mountPoints = settingsStorageMountPoints.MountPoints;
      // The matches are copied into a list before removal, so the collection is not changed while
      // Where is still enumerating it.
      mountPoints.RemoveRange(mountPoints.Where(filter).ToList());
      // Existing layers are removed first, and later additions are then cancelled before they take
      // effect, so a disabled layer mounted after startup also stays out.
      mountPoints.BeforeAddRemove.Advise_NoAcknowledgement(lifetime, args =>
      {
        if (args.IsAdding && filter(args.Value))
          args.Cancel = true;
      });
    }
  }
}
