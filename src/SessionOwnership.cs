/*
 * Checks that a remote-support session can start without touching an existing TightVNC or tunnel,
 * then lets it create and later remove only its own TightVNC registry configuration. Preflight
 * must run first: it records what shared WireGuard files and services already exist, and it throws
 * IOException on any TightVNC key, install entry, process, listening port or service, or on a
 * service or adapter already using this session's tunnel name. ConfigureRegistry creates only new
 * keys, records every value it writes in a lease and reads each one back. RemoveRegistry deletes
 * from those leases only what still matches. RemoveRecoveredRegistry does the same after a crash,
 * working from the journal's records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SuporteRemoto
{
    // Posse real por recurso: preserva os recursos alheios e remove apenas o que foi criado nesta sessão.
    internal sealed class SessionOwnership
    {
        /// <summary>
        /// Shared message for every TightVNC conflict; Preflight throws it, and InspectServices
        /// returns it when its probe exits with code 17.
        /// </summary>
        internal const string Conflict = "Há um TightVNC instalado ou em execução neste computador; o atendimento não pode iniciar sem alterá-lo";
        /// <summary>
        /// Always "sr" followed by 16 lowercase hex digits, either random or a recovered name
        /// checked against that same pattern.
        /// </summary>
        internal readonly string TunnelName;

        /// <summary>
        /// When null, writes go unjournaled and TunnelName replaces Journal.Id as the OwnerSession
        /// marker; RemoveRecoveredRegistry needs it set.
        /// </summary>
        internal SessionJournal Journal;

        /// <summary>
        /// Matches the 'WireGuardTunnel$*' pattern that InspectServices counts, and is the name
        /// Preflight requires to be free in the service manager.
        /// </summary>
        internal string ServiceName { get { return "WireGuardTunnel$" + TunnelName; } }

        internal SessionOwnership()
            : this(null)
        {
        }

        /// <summary>
        /// Snapshot of the shared WireGuard folder, log and services, filled by
        /// CaptureSharedWireGuard and Preflight before this session changes anything.
        /// </summary>
        internal sealed class SharedWireGuardState
        {
            internal readonly string OwnershipClass = "compartilhado pelo fornecedor";
            internal readonly string RootPath;
            internal readonly string DirectoryPath;
            internal readonly string LogPath;
            internal bool RootExisted;
            internal bool DirectoryExisted;
            internal bool LogExisted;
            internal bool DriverServiceExisted;
            internal bool OtherInstallation;
            internal bool OtherTunnels;
            internal bool ServicesInspected;
            internal string DirectoryOwnerDacl;
            /// <summary>
            /// Set only when log.bin existed and was a plain file.
            /// </summary>
            internal long LogLengthBefore;

            internal SharedWireGuardState()
            {
                RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
                DirectoryPath = Path.Combine(RootPath, "Data");
                LogPath = Path.Combine(DirectoryPath, "log.bin");
            }
        }
        internal readonly SharedWireGuardState SharedWireGuard = new SharedWireGuardState();

        internal SessionOwnership(string recoveredTunnel)
        {
            // Eight random bytes give 16 hex digits, for example "sr3fa0c91b2d4e7788".
            byte[] identity = new byte[8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(identity); }
            this.TunnelName = "sr" + BitConverter.ToString(identity).Replace("-", "").ToLowerInvariant();
            if (recoveredTunnel != null)
            {
                // \A and \z anchor the whole string, so a trailing newline or any uppercase hex
                // digit is refused.
                if (!Regex.IsMatch(recoveredTunnel, @"\Asr[0-9a-f]{16}\z")) throw new IOException("Identidade recuperada inválida.");
                this.TunnelName = recoveredTunnel;
            }
        }

        /// <summary>
        /// Throws unless the mutex's DACL is protected from inheritance, its owner is
        /// Administrators or SYSTEM, and it holds exactly two kinds of explicit rule: Allow
        /// FullControl for Administrators and Allow FullControl for SYSTEM.
        /// </summary>
        internal static void ValidateMutex(System.Threading.Mutex mutex)
        {
            MutexSecurity acl = mutex.GetAccessControl();
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            if (!acl.AreAccessRulesProtected ||
                (!acl.GetOwner(typeof(SecurityIdentifier)).Equals(administrators) && !acl.GetOwner(typeof(SecurityIdentifier)).Equals(system)))
                throw new IOException("Propriedade do mutex de atendimento não comprovada.");
            bool foundAdministrators = false, foundSystem = false;
            foreach (MutexAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // Any inherited, Deny or partial-rights rule fails the check, even for one of the
                // two accepted identities.
                if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow || rule.MutexRights != MutexRights.FullControl)
                    throw new IOException("ACL do mutex de atendimento incompatível.");
                if (rule.IdentityReference.Equals(administrators)) foundAdministrators = true;
                else if (rule.IdentityReference.Equals(system)) foundSystem = true;
                else throw new IOException("ACL do mutex de atendimento contém identidade externa.");
            }
            if (!foundAdministrators || !foundSystem) throw new IOException("ACL do mutex de atendimento incompleta.");
        }

        private static string InspectServices(out bool otherTunnels, out bool managerInstalled)
        {
            otherTunnels = false;
            managerInstalled = false;
            // Writes "t,m", each 0 or 1, for other tunnel services and the manager service, and
            // exits 17 when a service name, display name or path mentions TightVNC.
            const string Probe = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; $all=@(Get-CimInstance Win32_Service); $t=[int](@($all | Where-Object {$_.Name -like 'WireGuardTunnel$*'}).Count -gt 0); $m=[int](@($all | Where-Object {$_.Name -eq 'WireGuardManager'}).Count -gt 0); [Console]::Write(([string]$t)+','+([string]$m)); if(@($all | Where-Object {$_.Name -match 'tightvnc|tvnserver' -or $_.DisplayName -match 'tightvnc' -or $_.PathName -match 'tightvnc|tvnserver'}).Count -ne 0){exit 17}; exit 0";
            // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Probe))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                if (process == null) throw new IOException("Inspeção de serviços inconclusiva.");
                // A saída é curta; a inspeção tem prazo fail-closed.
                if (!process.WaitForExit(15000)) { process.Kill(); process.WaitForExit(5000); throw new IOException("Inspeção de serviços excedeu o prazo."); }
                // Exit code 17 is a finding rather than a failure, so the output is still parsed
                // before the conflict is reported.
                if (process.ExitCode != 0 && process.ExitCode != 17) throw new IOException("Inspeção de serviços negada ou inconclusiva.");
                string[] parts = process.StandardOutput.ReadToEnd().Trim().Split(',');
                // Anything other than exactly two fields, each "0" or "1", is treated as an
                // inconclusive inventory.
                if (parts.Length != 2 || (parts[0] != "0" && parts[0] != "1") || (parts[1] != "0" && parts[1] != "1")) throw new IOException("Inventário compartilhado WireGuard inconclusivo.");
                otherTunnels = parts[0] == "1";
                managerInstalled = parts[1] == "1";
                return process.ExitCode == 17 ? Conflict : null;
            }
        }

        /// <summary>
        /// Returns false only when the path or a parent directory is missing; access errors
        /// propagate, so an unreadable path stops the caller.
        /// </summary>
        private static bool ReadAttributes(string path, out FileAttributes attributes)
        {
            try { attributes = File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { attributes = 0; return false; }
            catch (DirectoryNotFoundException) { attributes = 0; return false; }
        }

        private void CaptureSharedWireGuard()
        {
            if (!Path.IsPathRooted(SharedWireGuard.DirectoryPath)) throw new IOException("Diretório compartilhado WireGuard inconclusivo.");
            // Walks from Data up to the drive root. An ancestor that is missing passes, but one
            // that exists as a file or as a reparse point, such as a junction, refuses the
            // session.
            for (DirectoryInfo ancestor = new DirectoryInfo(SharedWireGuard.DirectoryPath); ancestor != null; ancestor = ancestor.Parent)
            {
                FileAttributes ancestorFlags;
                if (ReadAttributes(ancestor.FullName, out ancestorFlags) && ((ancestorFlags & FileAttributes.Directory) == 0 || (ancestorFlags & FileAttributes.ReparsePoint) != 0))
                    throw new IOException("Caminho compartilhado WireGuard inseguro; atendimento recusado.");
            }
            FileAttributes attributes;
            SharedWireGuard.RootExisted = ReadAttributes(SharedWireGuard.RootPath, out attributes);
            SharedWireGuard.DirectoryExisted = ReadAttributes(SharedWireGuard.DirectoryPath, out attributes);
            // Owner and access rules are kept as SDDL so the folder's original security can be
            // compared later.
            if (SharedWireGuard.DirectoryExisted)
                SharedWireGuard.DirectoryOwnerDacl = new DirectoryInfo(SharedWireGuard.DirectoryPath).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner).GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner);
            SharedWireGuard.LogExisted = ReadAttributes(SharedWireGuard.LogPath, out attributes);
            if (SharedWireGuard.LogExisted)
            {
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("Log compartilhado WireGuard inconclusivo; atendimento recusado.");
                SharedWireGuard.LogLengthBefore = new FileInfo(SharedWireGuard.LogPath).Length;
            }
            using (RegistryKey driver = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WireGuard"))
                SharedWireGuard.DriverServiceExisted = driver != null;
            // A driver service key or an existing wireguard.exe marks the installation as someone
            // else's. Preflight can also set this from uninstall entries or the manager service.
            SharedWireGuard.OtherInstallation = SharedWireGuard.DriverServiceExisted ||
                ReadAttributes(Path.Combine(SharedWireGuard.RootPath, "wireguard.exe"), out attributes);
        }

        // Inspeção única e completa: registro TightVNC por hive/view, instalações, processo, tabela TCP,
        // inventário de serviços e ausência do nome de túnel reservado. Qualquer incerteza é falha-fechada.
        internal void Preflight()
        {
            // Captured first, so the WireGuard snapshot exists before any conflict aborts the
            // check.
            CaptureSharedWireGuard();
            // Both hives and, on 64-bit Windows, both registry views are searched, so a 32-bit
            // install under WOW6432Node is found as well.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in Views())
            {
                using (RegistryKey probe = RegistryKey.OpenBaseKey(hive, view))
                {
                    using (RegistryKey key = probe.OpenSubKey(@"Software\TightVNC")) { if (key != null) throw new IOException(Conflict); }
                    using (RegistryKey uninstall = probe.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall != null)
                            foreach (string subkey in uninstall.GetSubKeyNames())
                                using (RegistryKey product = uninstall.OpenSubKey(subkey))
                                {
                                    // A subkey that disappears between enumeration and opening
                                    // means the inventory is changing, so the session stops
                                    // instead of skipping it.
                                    if (product == null) throw new IOException("Inventário de instalações mudou durante a inspeção.");
                                    // Convert.ToString of a missing DisplayName yields an empty
                                    // string, so entries without a name simply do not match.
                                    if (Convert.ToString(product.GetValue("DisplayName")).IndexOf("TightVNC", StringComparison.OrdinalIgnoreCase) >= 0)
                                        throw new IOException(Conflict);
                                    if (Convert.ToString(product.GetValue("DisplayName")).IndexOf("WireGuard", StringComparison.OrdinalIgnoreCase) >= 0)
                        SharedWireGuard.OtherInstallation = true;
                                }
                    }
                }
            }
            foreach (Process process in Process.GetProcessesByName("tvnserver"))
                using (process) if (!process.HasExited) throw new IOException(Conflict);
            // A listener on 5900, the RfbPort this session writes later, or on 8080 is treated as
            // a TightVNC conflict.
            foreach (IPEndPoint listener in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (listener.Port == 5900 || listener.Port == 8080) throw new IOException(Conflict + " (porta ocupada)");
            bool otherTunnels, managerInstalled;
            string activeConflict = InspectServices(out otherTunnels, out managerInstalled);
            SharedWireGuard.OtherTunnels = otherTunnels;
            SharedWireGuard.OtherInstallation |= managerInstalled;
            // Results are stored before the conflict check below, so the snapshot stays complete
            // even when the session is refused.
            SharedWireGuard.ServicesInspected = true;
            if (activeConflict != null) throw new IOException(activeConflict);
            // Connect-only access to the local service manager is enough to test whether a service
            // name exists.
            IntPtr manager = OpenSCManagerW(null, null, 0x00000001);
            if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Opening with query-status access succeeds only if the service exists, and that
                // counts as a name collision.
                IntPtr service = OpenServiceW(manager, ServiceName, 0x00000004);
                if (service != IntPtr.Zero)
                {
                    CloseServiceHandle(service);
                    throw new IOException("Nome de túnel já ocupado; recurso externo preservado.");
                }
                int error = Marshal.GetLastWin32Error();
                // 1060 (ERROR_SERVICE_DOES_NOT_EXIST) is the only error that proves the name is
                // free; any other error fails closed.
                if (error != 1060) throw new Win32Exception(error);
            }
            finally { CloseServiceHandle(manager); }
            // A network adapter already named after the tunnel also blocks the session, compared
            // without regard to case.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                if (string.Equals(adapter.Name, TunnelName, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Alias de túnel já ocupado; recurso externo preservado.");
        }

        internal void AfterPreflight()
        {
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyExW(SafeRegistryHandle key, string subkey, int reserved, string keyClass, uint options, int access, IntPtr attributes, out SafeRegistryHandle result, out uint disposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// 32-bit Windows has no separate 64-bit view, so only Registry32 is returned there.
        /// </summary>
        private static RegistryView[] Views()
        {
            return Environment.Is64BitOperatingSystem
                ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new RegistryView[] { RegistryView.Registry32 };
        }

        /// <summary>
        /// Creates path under parent with the security descriptor from SessionJournal.Security()
        /// and returns an owned RegistryKey, or throws if the key already existed.
        /// </summary>
        private static RegistryKey CreateNew(RegistryKey parent, string path, RegistryView view)
        {
            SafeRegistryHandle handle;
            uint disposition;
            byte[] descriptor = SessionJournal.Security().GetSecurityDescriptorBinaryForm(); IntPtr descriptorUnmanaged = Marshal.AllocHGlobal(descriptor.Length);
            IntPtr attributesUnmanaged = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RegistryAttributes))); Marshal.Copy(descriptor, 0, descriptorUnmanaged, descriptor.Length);
            // Lays out a SECURITY_ATTRIBUTES block. Inherit is left at 0, so the new handle is not
            // inheritable.
            Marshal.StructureToPtr(new RegistryAttributes { Length = Marshal.SizeOf(typeof(RegistryAttributes)), Descriptor = descriptorUnmanaged }, attributesUnmanaged, false);
            // The access mask is KEY_ALL_ACCESS plus KEY_WOW64_64KEY or KEY_WOW64_32KEY, so the
            // key lands in the requested view whatever the process bitness.
            try
            {
                // Só uma chave recém-criada é aceita; chave já existente é recusada.
                int status = RegCreateKeyExW(parent.Handle, path, 0, null, 0, 0x000F003F | (view == RegistryView.Registry64 ? 0x0100 : 0x0200), attributesUnmanaged, out handle, out disposition);
                if (status != 0) { if (handle != null) handle.Dispose(); throw new Win32Exception(status); }
                // Disposition 1 means REG_CREATED_NEW_KEY; 2 would mean an existing key was
                // opened, which is treated as a concurrent acquisition.
                if (disposition != 1) { handle.Dispose(); throw new IOException(Conflict + " (aquisição concorrente de registro)"); }
                // Ownership of the native handle passes to the returned RegistryKey.
                return RegistryKey.FromHandle(handle, view);
            }
            finally { Marshal.FreeHGlobal(attributesUnmanaged); Marshal.FreeHGlobal(descriptorUnmanaged); }
        }

        // Os valores gravados são registrados para limpeza seletiva e relidos para confirmação.
        internal void ConfigureRegistry(byte[] encrypted, byte[] controlPassword, string accessControl)
        {
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryLease lease = new RegistryLease { Hive = RegistryHive.CurrentUser, View = view, Sid = WindowsIdentity.GetCurrent().User.Value };
            // The intent is journaled before anything is created, with an empty Stamp, so a crash
            // after creation still leaves a record for recovery.
            if (Journal != null) Journal.Intent("registry-user", "registry", new[] { "Hive", lease.Hive.ToString(), "View", view.ToString(), "Sid", lease.Sid, "Path", @"Software\TightVNC", "CreatedKey", "true", "Stamp", "" });
            lease.Base = RegistryKey.OpenBaseKey(lease.Hive, view);
            // OwnerSession marks the parent key as this session's. RemoveRegistry and
            // RemoveRecoveredRegistry delete only when it still matches.
            try { lease.Parent = CreateNew(lease.Base, @"Software\TightVNC", view); lease.Parent.SetValue("OwnerSession", Journal == null ? TunnelName : Journal.Id, RegistryValueKind.String); }
            catch { lease.Base.Dispose(); throw; }
            // From this point any failure leaves the lease listed, so RemoveRegistry can still
            // undo what was written.
            registry.Add(lease);
            lease.Server = CreateNew(lease.Parent, "Server", view);
            Set(lease, "Password", encrypted, RegistryValueKind.Binary);
            Set(lease, "ControlPassword", controlPassword, RegistryValueKind.Binary);
            foreach (string name in new[] { "AcceptRfbConnections", "UseRfbPort", "UseVncAuthentication", "UseControlAuthentication", "RepeatControlAuthentication" })
                Set(lease, name, 1, RegistryValueKind.DWord);
            foreach (string name in new[] { "AcceptHttpConnections", "LoopbackOnly", "RemoveWallpaper", "EnableFileTransfers", "AllowLoopback" })
                Set(lease, name, 0, RegistryValueKind.DWord);
            // 5900 matches one of the ports Preflight required to be free.
            Set(lease, "RfbPort", 5900, RegistryValueKind.DWord);
            Set(lease, "ExtraPorts", "", RegistryValueKind.String);
            Set(lease, "IpAccessControl", accessControl, RegistryValueKind.String);
            if (Journal != null)
            {
                // Records the identity of the created keys, which the Stamp check in
                // RemoveRecoveredRegistry compares against.
                Journal.RegistryIdentity("registry-user", lease.Parent, lease.Server);
                Journal.Confirm("registry-user");
            }
        }

        /// <summary>
        /// Writes one value into a key this session just created. The value must not already exist,
        /// and it is recorded in the lease before being read back.
        /// </summary>
        private static void Set(RegistryLease lease, string name, object value, RegistryValueKind kind)
        {
            // Names compare without regard to case, as registry names do. A name that is already
            // present means someone else wrote into the new key.
            if (Array.Exists(lease.Server.GetValueNames(), delegate(string candidate) { return string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase); })) throw new IOException("Valor de registro concorrente; recurso preservado.");
            lease.Server.SetValue(name, value, kind);
            // Byte arrays are cloned so later changes to the caller's buffer cannot alter the
            // expected value.
            lease.Values.Add(name, value is byte[] ? ((byte[])value).Clone() : value);
            lease.Kinds.Add(name, kind);
            // Both the value kind and the content must read back unchanged; for example, a DWord 1
            // must come back as DWord 1.
            if (lease.Server.GetValueKind(name) != kind || !EqualValue(value, lease.Server.GetValue(name))) throw new IOException("Configuração VNC não confirmada; atendimento recusado.");
        }

        /// <summary>
        /// Byte arrays are compared element by element, and everything else by object.Equals. For
        /// example, {1,2} equals {1,2}, while {1,2} against {1,2,3} fails on length.
        /// </summary>
        private static bool EqualValue(object left, object right)
        {
            byte[] a = left as byte[]; byte[] b = right as byte[];
            if (a == null || b == null) return object.Equals(left, right);
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Remove apenas valores que ainda coincidem com os gravados; dados alheios ficam como residual.
        internal void RemoveRegistry()
        {
            // Each lease is cleaned independently, and any preserved leftover is reported once at
            // the end, after every lease has been tried.
            bool residual = false;
            foreach (RegistryLease lease in registry)
            {
                try
                {
                    bool leaseResidual = false;
                    // The lambda throws when it leaves anything behind; that is caught below as
                    // residual for this lease.
                    Action remove = delegate()
                    {
                        if (lease.Server != null)
                        {
                            foreach (KeyValuePair<string, object> expected in lease.Values)
                            {
                                // Reading without expansion compares the stored text exactly as
                                // written.
                                object current = lease.Server.GetValue(expected.Key, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                                // A value that is already gone is ignored; one that exists but
                                // differs in kind or content is kept and marked residual.
                                if (current != null && lease.Server.GetValueKind(expected.Key) == lease.Kinds[expected.Key] && EqualValue(current, expected.Value))
                                    lease.Server.DeleteValue(expected.Key, false);
                                else if (current != null) leaseResidual = true;
                            }
                            bool serverEmpty = lease.Server.ValueCount == 0 && lease.Server.SubKeyCount == 0;
                            // The handle is closed before its key is deleted.
                            lease.Server.Dispose(); lease.Server = null;
                            if (serverEmpty) lease.Parent.DeleteSubKey("Server", false); else leaseResidual = true;
                        }
                        // The marker is removed only if it still holds this session's own id.
                        if (Equals(lease.Parent.GetValue("OwnerSession"), Journal == null ? TunnelName : Journal.Id)) lease.Parent.DeleteValue("OwnerSession", false);
                        bool parentEmpty = lease.Parent.ValueCount == 0 && lease.Parent.SubKeyCount == 0;
                        lease.Parent.Dispose(); lease.Parent = null;
                        if (parentEmpty) lease.Base.DeleteSubKey(@"Software\TightVNC", false); else leaseResidual = true;
                        if (leaseResidual) throw new IOException("Dados de registro concorrentes preservados.");
                    };
                    // The journal resource id follows the hive, matching the "registry-user" id
                    // used when the lease was created.
                    if (Journal == null) remove.Invoke(); else Journal.Remove(lease.Hive == RegistryHive.LocalMachine ? "registry-machine" : "registry-user", remove);
                }
                catch (Exception) { residual = true; }
                finally
                {
                    // Closes whatever handles the lambda did not reach, whether it succeeded or
                    // threw.
                    if (lease.Server != null) lease.Server.Dispose();
                    if (lease.Parent != null) lease.Parent.Dispose();
                    lease.Base.Dispose();
                }
            }
            // The leases are dropped even on residual, so a second call does not retry them.
            registry.Clear();
            if (residual) throw new IOException("Dados de registro concorrentes preservados; limpeza residual.");
        }

        /// <summary>
        /// Recovery after a crash: the live leases are gone, so each journaled registry resource is
        /// found by its Hive, View, Sid and Path. The key goes only while OwnerSession still holds
        /// this journal's id and its Stamp is unchanged; anything else is preserved.
        /// </summary>
        internal void RemoveRecoveredRegistry()
        {
            bool residual = false;
            foreach (KeyValuePair<string, Dictionary<string, string>> resource in Journal.Resources)
            {
                // Only registry records are handled here; other journal resources are skipped.
                if (resource.Value["Type"] != "registry") continue;
                string id = resource.Key;
                Dictionary<string, string> fields = resource.Value;
                RegistryHive hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), fields["Hive"]);
                RegistryView view = (RegistryView)Enum.Parse(typeof(RegistryView), fields["View"]);
                // CurrentUser is reached as HKEY_USERS\<Sid>, whichever account recovers.
                bool user = hive == RegistryHive.CurrentUser;
                // For example, Sid S-1-5-21-… with Path Software\TightVNC becomes
                // S-1-5-21-…\Software\TightVNC under HKEY_USERS.
                string path = user ? fields["Sid"] + @"\" + fields["Path"] : fields["Path"];
                try
                {
                    Journal.Remove(id, delegate()
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(user ? RegistryHive.Users : hive, view))
                        {
                            string kept = null;
                            using (RegistryKey profile = user ? root.OpenSubKey(fields["Sid"]) : null)
                            using (RegistryKey parent = root.OpenSubKey(path))
                            using (RegistryKey server = parent == null ? null : parent.OpenSubKey("Server"))
                            {
                                // An unloaded profile hides the key; it is not proof of removal.
                                if (user && profile == null) kept = "preservado (perfil do usuário não carregado)";
                                else if (parent == null) return;
                                else if (!Equals(parent.GetValue("OwnerSession"), Journal.Id)) kept = "preservado (chave de outra origem)";
                                else if (server == null || SessionJournal.Stamp(parent, server) != fields["Stamp"]) kept = "preservado (chave alterada)";
                            }
                            // The reason is recorded in the journal before the IOException marks
                            // this resource as residual.
                            if (kept != null) { Journal.Observe(id, kept); throw new IOException("Dados de registro concorrentes preservados."); }
                            // The keys are deleted only after their handles are closed.
                            root.DeleteSubKey(path + @"\Server", false);
                            // Server is deleted first, because a key with subkeys cannot be
                            // deleted with DeleteSubKey.
                            root.DeleteSubKey(path, false);
                        }
                    });
                }
                catch (IOException) { residual = true; }
            }
            if (residual) throw new IOException("Dados de registro concorrentes preservados; limpeza residual.");
        }

        /// <summary>
        /// One TightVNC key set created by this session, with its open handles and every value
        /// written through Set.
        /// </summary>
        private sealed class RegistryLease {
            internal RegistryKey Base, Parent, Server;
            internal RegistryHive Hive;
            internal RegistryView View;
            internal string Sid;
            /// <summary>
            /// Case-insensitive, matching registry value names, so lookups in RemoveRegistry find
            /// values whatever case the reader uses.
            /// </summary>
            internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, RegistryValueKind> Kinds = new Dictionary<string, RegistryValueKind>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Leases owned by this session until RemoveRegistry clears them.
        /// </summary>
        private readonly List<RegistryLease> registry = new List<RegistryLease>();
        /// <summary>
        /// Same field order as Win32 SECURITY_ATTRIBUTES: length, descriptor pointer, inherit flag.
        /// </summary>
        private struct RegistryAttributes { internal int Length; internal IntPtr Descriptor; internal int Inherit; }
    }
}
