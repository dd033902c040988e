using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace RentaRel.Signotaur.Common.Utils;

/// <summary>
/// Restricts access to files and directories that hold secrets or code-signing key material.
/// <para>
/// On Windows this applies a protected DACL that grants the configured principals full control
/// and nothing to any other account, replacing the inherited ACL rather than adding deny rules.
/// On other platforms these methods do nothing.
/// </para>
/// <para>Permission failures are logged and ignored so that restricted environments still work.</para>
/// </summary>
public static class PermissionsHelper
{
    /// <summary>
    /// Policy values not listed here fall back to their enum name.
    /// </summary>
    public static string GetPolicyDescription(SecureFilePolicy policy)
    {
        return policy switch
        {
            SecureFilePolicy.CurrentUserOnly => "current user only",
            SecureFilePolicy.CurrentUserAndSystem => "current user and system",
            SecureFilePolicy.CurrentUserSystemAndAdministrators => "current user, system and administrators",
            _ => policy.ToString()
        };
    }

    /// <summary>
    /// Replaces the file's ACL with a protected one granting the configured principals access and
    /// everyone else nothing. A no-op on platforms that do not use ACLs.
    /// </summary>
    public static void TrySetSecurePermissions(string filePath, SecureFilePolicy policy, ILogger? logger = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        TrySetSecureFilePermissionsWindows(filePath, policy, logger);
    }

    /// <summary>
    /// Replaces the directory's ACL with a protected one granting the configured principals full
    /// control and inheritance, and everyone else nothing. Files created inside inherit this policy.
    /// <para>
    /// <paramref name="additionalPrincipals"/> are granted the same full control.
    /// </para>
    /// </summary>
    public static void TrySetSecureDirectoryPermissions(string directoryPath, SecureFilePolicy policy, ILogger? logger = null, IReadOnlyCollection<SecurityIdentifier>? additionalPrincipals = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        TrySetSecureDirectoryPermissionsWindows(directoryPath, policy, logger, additionalPrincipals);
    }

    /// <summary>
    /// Replaces the access ACL of an existing directory with one granting
    /// <paramref name="requiredPrincipals"/> full control and nothing to the built-in
    /// Users group.
    /// <para>
    /// Inheritance is turned off first (keeping the inherited entries as explicit ones) so that the
    /// Users entries can be removed. The previous descriptor is returned so the caller
    /// can pass it to <see cref="TryRestoreDirectorySecurity"/> if it needs to revert the change.
    /// </para>
    /// </summary>
    /// <param name="directoryPath">The existing directory to harden.</param>
    /// <param name="requiredPrincipals">SIDs that must keep full control.</param>
    /// <param name="previousAcl">The directory's access ACL in SDDL form before hardening, or <c>null</c> if it could not be read / was not changed.</param>
    /// <param name="logger">Optional logger.</param>
    /// <returns><c>true</c> if the directory was left in a hardened state; <c>false</c> on failure (logged, but not fatal).</returns>
    public static bool TryHardenExistingDirectory(string directoryPath, IReadOnlyCollection<SecurityIdentifier> requiredPrincipals, out string? previousAcl, ILogger? logger = null)
    {
        // On non-Windows this returns false with previousAcl null, while the Set methods return
        // silently.
        previousAcl = null;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return TryHardenExistingDirectoryWindows(directoryPath, requiredPrincipals, out previousAcl, logger);
    }

    /// <summary>
    /// Puts a directory's access ACL back to a previously captured SDDL form.
    /// Best-effort rollback for <see cref="TryHardenExistingDirectory"/>.
    /// </summary>
    public static bool TryRestoreDirectorySecurity(string directoryPath, string previousAcl, ILogger? logger = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return TryRestoreDirectorySecurityWindows(directoryPath, previousAcl, logger);
    }

    /// <summary>
    /// Grants the built-in Users group read and execute access to a directory and everything inside it.
    /// </summary>
    public static bool TryGrantUsersRead(string directoryPath, ILogger? logger = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return TryGrantUsersReadWindows(directoryPath, logger);
    }

#pragma warning disable CA1416
    [SupportedOSPlatform("windows")]
    private static bool TryHardenExistingDirectoryWindows(string directoryPath, IReadOnlyCollection<SecurityIdentifier> requiredPrincipals, out string? previousAcl, ILogger? logger)
    {
        previousAcl = null;
        string? previousSddl = null;
        var protectionChanged = false;
        try
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var acl = directoryInfo.GetAccessControl(AccessControlSections.Access);
            // The descriptor is captured before any change, so rollback returns to the original
            // state.
            previousSddl = acl.GetSecurityDescriptorSddlForm(AccessControlSections.Access);

            // inherited rules cannot be purged, so turn inheritance off and keep the inherited
            // entries as explicit rules on this directory before removing the Users entries
            if (!acl.AreAccessRulesProtected)
            {
                // This write really changes the directory; protectionChanged records that, so the
                // catch knows there is something to undo.
                acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);
                directoryInfo.SetAccessControl(acl);
                protectionChanged = true;
                // The ACL is read again so the formerly inherited entries now appear as explicit
                // rules that PurgeAccessRules can remove.
                acl = directoryInfo.GetAccessControl(AccessControlSections.Access);
            }

            // Removes every explicit rule for Users, both allow and deny.
            acl.PurgeAccessRules(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null));
            foreach (var principal in requiredPrincipals)
            {
                AddFullControlAllow(acl, principal, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            }

            directoryInfo.SetAccessControl(acl);
            // previousAcl is only handed out on success, so callers restore only a change that
            // completed.
            previousAcl = previousSddl;
            logger?.Debug("Removed the local Users grant from directory {Path}", directoryPath);
            return true;
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not harden the permissions on directory {Path}. Setting permissions requires ownership of the directory or the WRITE_DAC right; an administrator can apply the change manually.", directoryPath);

            // put the descriptor back the way we found it, rather than leaving half of the
            // change in place
            if (protectionChanged && previousSddl is not null)
            {
                TryRestoreDirectorySecurityWindows(directoryPath, previousSddl, logger);
            }

            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool TryRestoreDirectorySecurityWindows(string directoryPath, string previousAcl, ILogger? logger)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var acl = directoryInfo.GetAccessControl(AccessControlSections.Access);
            // Only the access section is replaced; owner and group are left as they are.
            acl.SetSecurityDescriptorSddlForm(previousAcl, AccessControlSections.Access);
            directoryInfo.SetAccessControl(acl);
            logger?.Debug("Restored the previous permissions on directory {Path}", directoryPath);
            return true;
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not restore the previous permissions on directory {Path}.", directoryPath);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool TryGrantUsersReadWindows(string directoryPath, ILogger? logger)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var acl = directoryInfo.GetAccessControl(AccessControlSections.Access);
            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var rule = new FileSystemAccessRule(usersSid,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            // Adds to the existing ACL rather than replacing it, and the inherit flags carry the
            // grant to files and subdirectories.
            acl.AddAccessRule(rule);
            directoryInfo.SetAccessControl(acl);
            logger?.Debug("Granted local Users read access on directory {Path}", directoryPath);
            return true;
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not grant local Users read access on directory {Path}.", directoryPath);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void TrySetSecureFilePermissionsWindows(string filePath, SecureFilePolicy policy, ILogger? logger)
    {
        try
        {
            // A new, empty descriptor that is protected and drops inheritance, so the result holds
            // only the policy's rules.
            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // If the current user SID is unknown, nothing is written and the file keeps its
            // existing ACL.
            if (!TryApplyPolicy(security, policy, InheritanceFlags.None, logger, filePath))
            {
                return;
            }

            var fileInfo = new FileInfo(filePath);
            fileInfo.SetAccessControl(security);
            logger?.Debug("Set secure Windows permissions ({Policy}) on file {Path}", GetPolicyDescription(policy), filePath);
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not set secure permissions on file {Path}. You may need to set permissions manually.", filePath);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void TrySetSecureDirectoryPermissionsWindows(string directoryPath, SecureFilePolicy policy, ILogger? logger, IReadOnlyCollection<SecurityIdentifier>? additionalPrincipals)
    {
        try
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // Container and object inheritance make files and folders created later inherit the
            // same rules.
            if (!TryApplyPolicy(security, policy, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, logger, directoryPath))
            {
                return;
            }

            if (additionalPrincipals is not null)
            {
                foreach (var principal in additionalPrincipals)
                {
                    // The extra principals are added after the policy's own grants and get the
                    // same full control.
                    AddFullControlAllow(security, principal, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
                }
            }

            var directoryInfo = new DirectoryInfo(directoryPath);
            directoryInfo.SetAccessControl(security);
            logger?.Debug("Set secure Windows permissions ({Policy}) on directory {Path}", GetPolicyDescription(policy), directoryPath);
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Could not set secure permissions on directory {Path}. You may need to set permissions manually.", directoryPath);
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool TryApplyPolicy(FileSystemSecurity security, SecureFilePolicy policy, InheritanceFlags inheritance, ILogger? logger, string path)
    {
        // The grant is for the identity the process is running as at this moment.
        using var identity = WindowsIdentity.GetCurrent();
        var currentUser = identity?.User;
        if (currentUser is null)
        {
            logger?.Warning("Could not determine current user SID; cannot secure permissions for {Path}", path);
            return false;
        }

        // The current user is granted access under every policy, so an unrecognised policy value
        // acts as current user only.
        AddFullControlAllow(security, currentUser, inheritance);

        if (policy is SecureFilePolicy.CurrentUserAndSystem or SecureFilePolicy.CurrentUserSystemAndAdministrators)
        {
            AddFullControlAllow(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), inheritance);
        }

        if (policy == SecureFilePolicy.CurrentUserSystemAndAdministrators)
        {
            AddFullControlAllow(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), inheritance);
        }

        return true;
    }

    [SupportedOSPlatform("windows")]
    private static void AddFullControlAllow(FileSystemSecurity security, SecurityIdentifier sid, InheritanceFlags inheritance)
    {
        var rule = new FileSystemAccessRule(
            sid,
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow);
        security.AddAccessRule(rule);
    }
#pragma warning restore CA1416
}
