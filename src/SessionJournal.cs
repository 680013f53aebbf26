/*
 * Keeps a per-session journal under a locked HKLM registry key so that resources acquired during a
 * session can be found and removed later, including after a crash. Create generates a random
 * session id, writes the session header and stage, and each resource goes through Intent, then
 * Confirm or State, and finally Remove. The same record can also carry a process or registry
 * identity. Recover reopens every stored session read-only through the constructor, which
 * validates key ownership, ACLs and schema before anything is trusted, then hands each journal to
 * MainForm.Recover. Complete deletes a fully removed session and prunes empty parent keys, and
 * Dispose releases whatever registry handles remain open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Globalization;
using Microsoft.Win32;

namespace SuporteRemoto
{
  /// <summary>
  /// Owns up to four open registry handles (base key, product, Sessions, session) and an in-memory
  /// mirror of the session's resource records, which every write keeps in step with the registry.
  /// </summary>
  sealed class SessionJournal : IDisposable
  {
    /// <summary>
    /// Only the last-write time output is requested; every other out parameter is passed as
    /// IntPtr.Zero. The returned code is a Win32 error, where 0 means success.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegQueryInfoKeyW(Microsoft.Win32.SafeHandles.SafeRegistryHandle key,
      IntPtr name, IntPtr nameLength, IntPtr reserved, IntPtr subkeys,
      IntPtr maxSubkey, IntPtr maxClass, IntPtr values, IntPtr maxName,
      IntPtr maxData, IntPtr security, out long modified);
    internal const string Root = @"SOFTWARE\SuporteRemoto";
    /// <summary>
    /// Follows the operating system's bitness rather than the process's, so 32- and 64-bit builds
    /// read and write the same journal key.
    /// </summary>
    internal static RegistryView View
    {
      get { return Environment.Is64BitOperatingSystem
          ? RegistryView.Registry64 : RegistryView.Registry32; }
    }
    RegistryKey machine, product, sessions;
    RegistryKey key;
    /// <summary>
    /// These are set once in the constructor, either freshly generated on create or read back and
    /// validated on recovery.
    /// </summary>
    internal readonly string Id, DirectoryPath, Tunnel, UserSid;
    /// <summary>
    /// Maps a resource id to its string fields, which always include Type and State plus the
    /// type-specific identity fields checked by CheckResource.
    /// </summary>
    internal readonly Dictionary<string, Dictionary<string, string>> Resources
      = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
    /// <summary>
    /// Holds the latest human-readable outcome per resource id, where later Observe calls overwrite
    /// earlier ones. Summary reports these outcomes.
    /// </summary>
    readonly Dictionary<string, string> outcomes
      = new Dictionary<string, string>(StringComparer.Ordinal);
    internal bool ReconciliationPending;
    internal static string PendingSummary;

    /// <summary>
    /// Overwrites any earlier outcome for the same id.
    /// </summary>
    internal void Observe(string id, string result) { outcomes[id] = result; }
    internal string Summary
    {
      get
      {
        // Produces one line per observed resource, such as "<sessionId>/svc-1: remover: removido",
        // joined with CRLF. It yields an empty string when nothing was observed.
        return string.Join("\r\n", outcomes.Select(item => Id + "/" + item.Key
          + ": remover: " + item.Value));
      }
    }

    internal bool AccessRevoked
    {
      get
      {
        // Only services, processes and firewall rules count; file and registry leftovers do not.
        // An empty resource set is treated as revoked.
        return !Resources.Values.Any(value => value["State"] != "removed" &&
          (value["Type"] == "service" || value["Type"] == "process" || value["Type"] == "firewallRule"));
      }
    }
    internal static RegistrySecurity Security()
    {
      RegistrySecurity security = new RegistrySecurity();
      // Owner and group are BUILTIN\Administrators, the DACL is protected (no inheritance), and
      // full key access is granted to SYSTEM and Administrators only. Validate requires exactly
      // this shape.
      security.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;;KA;;;SY)(A;;KA;;;BA)");
      return security;
    }
    internal static void Validate(RegistryKey candidate)
    {
      RegistrySecurity security = candidate.GetAccessControl();
      SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
      SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
      // The DACL must be protected, and the owner must be Administrators or SYSTEM.
      if (!security.AreAccessRulesProtected || (!security.GetOwner(typeof(SecurityIdentifier)).Equals(admins) &&
        !security.GetOwner(typeof(SecurityIdentifier)).Equals(system)))
        throw new IOException("Journal sem propriedade exclusiva; recuperação recusada.");

      bool hasAdmins = false, hasSystem = false;
      foreach (RegistryAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
      {
        // Every ACE, inherited ones included, must be a non-inherited Allow of FullControl granted
        // to Administrators or SYSTEM. Anything else aborts with an IOException.
        if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow || rule.RegistryRights != RegistryRights.FullControl)
          throw new IOException("ACL de journal incompatível.");
        if (rule.IdentityReference.Equals(admins)) hasAdmins = true;
        else if (rule.IdentityReference.Equals(system)) hasSystem = true;
        else throw new IOException("Identidade externa no journal.");
      }
      // Both grants must be present, so a key whose DACL lacks either SYSTEM or Administrators is
      // rejected even if it has no foreign entries.
      if (!hasAdmins || !hasSystem) throw new IOException("ACL de journal incompleta.");
    }
    static void ValidateMachineParents(RegistryKey machine)
    {
      // This covers any right that lets a principal add, replace, delete or re-permission
      // children, which is the set checked for unexpected principals below.
      RegistryRights writable = RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.CreateLink |
        RegistryRights.Delete | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership;
      // Checks both the HKLM base key and its SOFTWARE subkey, the two ancestors of Root.
      using (RegistryKey software = machine.OpenSubKey("SOFTWARE"))
        foreach (RegistryKey parent in new [] { machine, software })
        {
          RegistrySecurity security = parent.GetAccessControl();
          string owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
          if (owner != "S-1-5-18" && owner != "S-1-5-32-544" &&
              owner != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
            throw new IOException("Ancestral do journal possui proprietário externo.");
          foreach (RegistryAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
          {
            string sid = rule.IdentityReference.Value;
            // Allow entries that carry any write-class right are tolerated only for the fixed SIDs
            // listed here, which include SYSTEM, Administrators, S-1-3-0 and one specific service
            // SID. Deny entries and read-only grants are ignored.
            if (rule.AccessControlType == AccessControlType.Allow && (rule.RegistryRights & writable) != 0 &&
                sid != "S-1-5-18" && sid != "S-1-5-32-544" && sid != "S-1-3-0" &&
                sid != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
              throw new IOException("Ancestral do journal permite escrita externa.");
          }
        }
    }
    /// <summary>
    /// Opens a child key writable, optionally creating it with the locked-down descriptor, and
    /// always validates its ACL. It returns null only when the key is absent and create is false.
    /// </summary>
    static RegistryKey ProtectedChild(RegistryKey parent, string name, bool create)
    {
      // The ancestor check runs only when opening Root from the base key, so deeper children rely
      // on their own ACL validation.
      if (name == Root) ValidateMachineParents(parent);
      RegistryKey child = parent.OpenSubKey(name, true);
      if (child == null && create)
        child = parent.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree,
          RegistryOptions.None, Security());
      // On validation failure the opened handle is disposed before rethrowing, so the caller never
      // receives an unchecked key.
      if (child != null) { try { Validate(child); } catch { child.Dispose(); throw; } }
      return child;
    }
    /// <summary>
    /// With create = true this writes a new session header. With create = false it loads and
    /// strictly validates an existing one, and ownership is only dereferenced in the create branch,
    /// so null is acceptable there.
    /// </summary>
    SessionJournal(string id, bool create, SessionOwnership ownership)
    {
      Id = id;
      // This is the format produced by Create: 32 lowercase hex characters.
      if (!Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new IOException("Identidade de journal inválida.");
      try
      {
        // Each level must exist or be created before the next one is opened; a missing level
        // throws. The catch at the end disposes any handles opened so far.
        machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, View);
        product = ProtectedChild(machine, Root, create);
        if (product == null) throw new IOException("Journal ausente.");
        sessions = ProtectedChild(product, "Sessions", create);
        if (sessions == null) throw new IOException("Sessões ausentes.");
        key = ProtectedChild(sessions, id, create);
        if (key == null) throw new IOException("Sessão ausente.");
        if (create)
        {
          DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp",
            "SuporteRemoto-" + id);
          Tunnel = ownership.TunnelName;
          UserSid = WindowsIdentity.GetCurrent().User.Value;
          // The value written here is checked on load as a DWORD equal to 1, so changing the
          // layout requires updating both places.
          key.SetValue("FormatVersion", 1, RegistryValueKind.DWord);
          Set("UserSid", UserSid); Set("SessionDir", DirectoryPath);
          Set("TunnelName", Tunnel); Set("Stage", "acquiring");
          key.SetValue("VendorDirectoryExisted", ownership.SharedWireGuard.DirectoryExisted ? 1 : 0,
            RegistryValueKind.DWord);
          key.SetValue("VendorLogExisted", ownership.SharedWireGuard.LogExisted ? 1 : 0,
            RegistryValueKind.DWord);
          key.Flush();
        }
        else
        {
          string[] expectedNames = { "FormatVersion", "UserSid", "SessionDir", "TunnelName", "Stage",
            "VendorDirectoryExisted", "VendorLogExisted" };
          // The key must hold exactly these seven value names and no subkey other than Resources.
          // An extra, missing or renamed value fails the count or name test.
          if (key.ValueCount != expectedNames.Length || key.GetValueNames().Any(name => !expectedNames.Contains(name)) ||
              key.GetSubKeyNames().Any(name => name != "Resources"))
            throw new IOException("Schema de journal inválido.");
          // Both flags must be REG_DWORD holding exactly 0 or 1.
          foreach (string existing in new [] { "VendorDirectoryExisted", "VendorLogExisted" })
              if (key.GetValueKind(existing) != RegistryValueKind.DWord ||
                  (!object.Equals(key.GetValue(existing), 0) && !object.Equals(key.GetValue(existing), 1)))
                  throw new IOException("Inventário do fornecedor inválido.");
          if (key.GetValueKind("FormatVersion") != RegistryValueKind.DWord ||
              !object.Equals(key.GetValue("FormatVersion"), 1)) throw new IOException("Versão de journal desconhecida.");
          UserSid = Text(key, "UserSid");
          // Parses the stored SID only to reject malformed text; the resulting object is
          // discarded.
          new SecurityIdentifier(UserSid);
          DirectoryPath = Text(key, "SessionDir");
          Tunnel = Text(key, "TunnelName");
          string expectedDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Temp", "SuporteRemoto-" + id);
          // The directory must match the path derived from this id, ignoring case. The tunnel name
          // must be "sr" followed by 16 lowercase hex digits, and Stage must be one of the four
          // known values.
          if (!string.Equals(DirectoryPath, expectedDirectory, StringComparison.OrdinalIgnoreCase) ||
              !Regex.IsMatch(Tunnel, @"\Asr[0-9a-f]{16}\z") ||
              !new [] { "acquiring", "active", "stopping", "pending" }.Contains(Text(key, "Stage")))
            throw new IOException("Identidade de journal inválida.");
          using (RegistryKey resources = ProtectedChild(key, "Resources", false))
          {
            // A session with no Resources key loads with an empty resource set.
            if (resources == null) return;
            string[] resourceIds = resources.GetSubKeyNames();
            // This limit is the same 128 enforced by Intent when adding resources.
            if (resourceIds.Length > 128) throw new IOException("Journal excede limite de recursos.");
            foreach (string resourceId in resourceIds)
            {
              CheckId(resourceId);
              using (RegistryKey resource = ProtectedChild(resources, resourceId, false))
              {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each resource is a flat key of at most 16 values. Every value must pass Text, so
                // non-string values are rejected.
                if (resource.SubKeyCount != 0 || resource.ValueCount > 16)
                  throw new IOException("Recurso de journal inválido.");
                foreach (string field in resource.GetValueNames()) values.Add(field, Text(resource, field));
                CheckResource(values);
                Resources.Add(resourceId, values);
              }
            }
          }
        }
      }
      catch { Dispose(); throw; }
    }
    static string Text(RegistryKey source, string name)
    {
      // Only REG_SZ is accepted, so REG_EXPAND_SZ and other kinds throw. Reading with
      // DoNotExpandEnvironmentNames returns the stored text unchanged.
      if (source.GetValueKind(name) != RegistryValueKind.String) throw new IOException("Tipo inválido no journal.");
      string value = source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
      // Values longer than 32767 characters or containing an embedded NUL are rejected.
      if (value == null || value.Length > 32767 || value.IndexOf('\0') >= 0)
        throw new IOException("Texto inválido no journal.");
      return value;
    }
    static void CheckId(string id)
    {
      // Accepts 1 to 64 characters drawn from lowercase letters, digits and hyphens.
      if (!Regex.IsMatch(id, @"\A[a-z0-9-]{1,64}\z")) throw new IOException("Recurso inválido.");
    }
    static void CheckResource(Dictionary<string, string> values)
    {
      if (!values.ContainsKey("Type") || !values.ContainsKey("State") ||
          !new [] { "service", "firewallRule", "process", "file", "registry" }.Contains(values["Type"]) ||
          !new [] { "intended", "confirmed", "removed", "failed" }.Contains(values["State"]))
        throw new IOException("Estado de recurso inválido.");
      // Type-specific identity fields. For example, a service needs Name, Binary and StartType, so
      // its record holds exactly 5 values once Type and State are counted. Any type not listed
      // earlier falls through to the file shape, which is Path and ExpectedType.
      string[] expected = values["Type"] == "service" ? new [] { "Name", "Binary", "StartType" }
                        : values["Type"] == "firewallRule" ? new [] { "Name", "Description", "Program" }
                        : values["Type"] == "process" ? new [] { "Image", "Pid", "StartTime" }
                        : values["Type"] == "registry" ? new [] { "Hive", "View", "Sid", "Path", "CreatedKey", "Stamp" }
                        : new [] { "Path", "ExpectedType" };
      // No extra fields are allowed. This means process and registry records must already carry
      // Pid, StartTime or Stamp when first written, and later updates only overwrite them.
      if (values.Count != expected.Length + 2 || expected.Any(field => !values.ContainsKey(field)))
        throw new IOException("Identidade incompleta no journal.");
    }
    void Set(string name, string value)
    {
      key.SetValue(name, value, RegistryValueKind.String);
    }
    /// <summary>
    /// Flushes immediately so the stage survives a crash.
    /// </summary>
    internal void Stage(string stage) { Set("Stage", stage); key.Flush(); }
    internal static SessionJournal Create(SessionOwnership ownership)
    {
      byte[] raw = new byte[16];
      using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(raw);
      // Hex-encodes the 16 random bytes without dashes and in lowercase; for example, the bytes AB
      // 01 become "AB-01" and then "ab01", giving 32 characters in total.
      return new SessionJournal(BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant(), true, ownership);
    }
    /// <summary>
    /// fields are name/value pairs, such as "Name", "svc", "Binary", "x.exe", "StartType", "3".
    /// </summary>
    internal void Intent(string id, string type, params string[] fields)
    {
      CheckId(id);
      Hook(id, "beforeIntent");
      // && binds tighter than ||, so the count limit applies only to ids not already present. An
      // odd number of fields always throws.
      if (fields.Length % 2 != 0 || Resources.Count >= 128 && !Resources.ContainsKey(id))
        throw new IOException("Limite de aquisição no journal.");
      // An id can be reused only after its earlier record reached "removed". That old registry
      // subkey is deleted before the new one is written.
      if (Resources.ContainsKey(id))
      {
        if (Resources[id]["State"] != "removed") throw new IOException("Aquisição duplicada no journal.");
        Resources.Remove(id);
        using (RegistryKey resources = ProtectedChild(key, "Resources", false)) resources.DeleteSubKeyTree(id);
      }
      var values = new Dictionary<string, string>(StringComparer.Ordinal);
      values.Add("Type", type); values.Add("State", "intended");
      for (int i = 0; i < fields.Length; i += 2) values.Add(fields[i], fields[i + 1]);
      CheckResource(values);
      using (RegistryKey resources = ProtectedChild(key, "Resources", true))
      using (RegistryKey resource = ProtectedChild(resources, id, true))
      {
        // All identity fields are written before State, so a key interrupted mid-write lacks State
        // and fails CheckResource when reloaded.
        foreach (var pair in values) if (pair.Key != "State")
            resource.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
        resource.SetValue("State", "intended", RegistryValueKind.String);
        resource.Flush();
      }
      // The in-memory record is added only after the registry write and flush have succeeded.
      Resources.Add(id, values);
      Hook(id, "afterIntent");
    }
    /// <summary>
    /// Marks the resource confirmed once it has actually been created, following the intended
    /// entry.
    /// </summary>
    internal void Confirm(string id) { Hook(id, "afterCreate"); State(id, "confirmed"); Hook(id, "afterConfirm"); }
    /// <summary>
    /// The id must already exist in the registry and in Resources, since there is no null or
    /// missing-key handling here. The registry is flushed before the in-memory state changes.
    /// </summary>
    internal void State(string id, string state)
    {
      using (RegistryKey resources = ProtectedChild(key, "Resources", false))
      using (RegistryKey resource = ProtectedChild(resources, id, false))
      { resource.SetValue("State", state, RegistryValueKind.String); resource.Flush(); }
      Resources[id]["State"] = state;
    }
    internal void ProcessIdentity(string id, Process process)
    {
      using (RegistryKey resources = ProtectedChild(key, "Resources", false))
      using (RegistryKey resource = ProtectedChild(resources, id, false))
      {
        string pid = process.Id.ToString(CultureInfo.InvariantCulture);
        // Stores the start time as UTC in round-trip "O" format, so the pair of Pid and StartTime
        // can distinguish a reused PID.
        string stamp = process.StartTime.ToUniversalTime().ToString("O");
        resource.SetValue("Pid", pid, RegistryValueKind.String);
        resource.SetValue("StartTime", stamp, RegistryValueKind.String);
        resource.Flush(); Resources[id]["Pid"] = pid; Resources[id]["StartTime"] = stamp;
      }
    }
    /// <summary>
    /// Returns both keys' last-write FILETIME values as "parentValue:serverValue", using invariant
    /// digits. Any non-zero status from the API becomes a Win32Exception.
    /// </summary>
    internal static string Stamp(RegistryKey parent, RegistryKey server)
    {
      long modifiedParent, modifiedServer;
      int code = RegQueryInfoKeyW(parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out modifiedParent);
      if (code != 0) throw new Win32Exception(code);
      code = RegQueryInfoKeyW(server.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out modifiedServer);
      if (code != 0) throw new Win32Exception(code);
      return modifiedParent.ToString(CultureInfo.InvariantCulture) + ":" +
        modifiedServer.ToString(CultureInfo.InvariantCulture);
    }
    internal void RegistryIdentity(string id, RegistryKey parent, RegistryKey server)
    {
      // Both keys are flushed before their timestamps are read, so the recorded stamp reflects the
      // keys' persisted state.
      parent.Flush(); server.Flush(); string stamp = Stamp(parent, server);
      using (RegistryKey resources = ProtectedChild(key, "Resources", false))
      using (RegistryKey resource = ProtectedChild(resources, id, false))
      { resource.SetValue("Stamp", stamp, RegistryValueKind.String); resource.Flush();
        Resources[id]["Stamp"] = stamp; }
    }
    internal void Remove(string id, Action action)
    {
      // Unknown ids are ignored silently; an already removed resource is only noted as absent and
      // the action is not run.
      if (!Resources.ContainsKey(id)) return;
      if (Resources[id]["State"] == "removed") { Observe(id, "já ausente"); return; }
      // The success text is recorded before running the action. If the action fails, this entry is
      // replaced with the failure.
      Observe(id, "removido");
      Hook(id, "beforeRemove");
      // State becomes "removed" only after both the action and the afterRemove hook return.
      try { action(); Hook(id, "afterRemove"); State(id, "removed"); }
      catch (Exception x)
      { if (!outcomes[id].StartsWith("preservado", StringComparison.Ordinal)) Observe(id, "falhou (" + x.GetType().Name + ")");
        State(id, "failed"); throw; }
    }
    internal static void Hook(string id, string point)
    {
    }
    internal static void Recover()
    {
      // The summary is reset for each recovery pass and then gains one CRLF-terminated line per
      // session kept for retry.
      PendingSummary = "";
      using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, View))
      using (RegistryKey product = ProtectedChild(machine, Root, false))
      {
        if (product == null) return;
        using (RegistryKey sessions = ProtectedChild(product, "Sessions", false))
        {
          if (sessions == null) return;
          // If more than 128 sessions are stored, recovery refuses to run at all.
          if (sessions.SubKeyCount > 128) throw new IOException("Limite de sessões excedido; recuperação recusada.");
          foreach (string id in sessions.GetSubKeyNames())
            using (SessionJournal journal = new SessionJournal(id, false, null))
              try { MainForm.Recover(journal); }
              catch (IOException)
              {
                // An IOException is swallowed only when the journal is flagged as pending
                // reconciliation and holds no live service, process or firewall rule. Otherwise it
                // aborts recovery of the remaining sessions.
                if (!journal.ReconciliationPending || !journal.AccessRevoked) throw;
                PendingSummary += id + ": acesso revogado; resíduos preservados para nova tentativa.\r\n";
              }
        }
      }
    }
    internal void Complete()
    {
      // Complete requires every resource to be removed; an empty journal passes.
      if (Resources.Values.Any(value => value["State"] != "removed")) throw new IOException("Journal contém pendências.");
      // The session handle is closed before its subtree is deleted, and the field is nulled so
      // Dispose skips it.
      key.Dispose(); key = null;
      sessions.DeleteSubKeyTree(Id); sessions.Flush();
      // Sessions, and then Root, are deleted only when left empty. Their handles are closed and
      // nulled first, and the deletion tolerates the key already being gone.
      if (sessions.SubKeyCount == 0 && sessions.ValueCount == 0)
      { sessions.Dispose(); sessions = null; product.DeleteSubKey("Sessions", false);
        if (product.SubKeyCount == 0 && product.ValueCount == 0)
        { product.Dispose(); product = null; machine.DeleteSubKey(Root, false); } }
    }
    /// <summary>
    /// Closes handles from child to base key; any field nulled by Complete or never opened is
    /// skipped.
    /// </summary>
    public void Dispose()
    {
      if (key != null) key.Dispose();
      if (sessions != null) sessions.Dispose();
      if (product != null) product.Dispose();
      if (machine != null) machine.Dispose();
    }
  }
}
