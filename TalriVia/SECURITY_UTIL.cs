using Utils;

using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalriVia
{
	public class SECURITY_UTIL
	{
		public static void throw_security_error(string function_name, int status)
		{
			int errorCode     = ADVAPI32_IMPORTS.LsaNtStatusToWinError(status);
			StringBuilder sb  = new StringBuilder(1024);
			// The message text is cut off at the 1024-char capacity.
			KERNEL32_IMPORTS.FormatMessage(FORMAT_MESSAGE_FLAGS.FORMAT_MESSAGE_FROM_SYSTEM, 
										IntPtr.Zero, errorCode, 0 , sb, sb.Capacity, IntPtr.Zero);

			object [] args = {function_name, status, errorCode, sb.ToString()};
			// Hex formatting of an int shows negative NTSTATUS values as their full 32-bit
			// pattern.
			FB_EXCEPTION.throw_fb_exception(String.Format("{0} error 0x{1:X} (winerror = 0x{2:X} {3}", args));
		}

		public static void free_security_descriptor_all_access(ref IntPtr security_descriptor_unmanaged)
		{
			INTEROP_UTIL.free_unmanaged_data(ref security_descriptor_unmanaged);
		}


		public static void init_security_descriptor_all_access(ref IntPtr security_descriptor_unmanaged)
		{
			// not available on non nt operating systems
			if (platform_win32nt)
			{
				// allocate unmanaged memory to store the security_descriptor structure
				INTEROP_UTIL.alloc_unmanaged_data(ref security_descriptor_unmanaged, Marshal.SizeOf(typeof(SECURITY_DESCRIPTOR)));

				// store the default security descriptor into the allocated memory
				if (ADVAPI32_IMPORTS.InitializeSecurityDescriptor(security_descriptor_unmanaged, 1))
				{
					// store the all access dacl into the allocated memory
					ADVAPI32_IMPORTS.SetSecurityDescriptorDacl(security_descriptor_unmanaged, true, IntPtr.Zero, false);
				}


			}
		}

		public static void set_handle_security_descriptor(IntPtr handle, IntPtr security_descriptor_unmanaged)
		{
			ADVAPI32_IMPORTS.SetKernelObjectSecurity(handle, 
							(uint)SECURITY_INFORMATION.DACL_SECURITY_INFORMATION, 
										security_descriptor_unmanaged);
		}

		public static void set_all_access(IntPtr handle)
		{
			if (platform_win32nt)
			{
				IntPtr security_descriptor_unmanaged = IntPtr.Zero;
				// Any failure is swallowed, but the descriptor memory is still released.
				try
				{
					init_security_descriptor_all_access(ref security_descriptor_unmanaged);

					set_handle_security_descriptor(handle, security_descriptor_unmanaged);

				}
				catch ( Exception )
				{
				}
				finally
				{
					free_security_descriptor_all_access(ref security_descriptor_unmanaged);
				}
			}
		}

		// SystemName - this parameter specifies the name of the system on which the 
		// lookup is to be performed. Typically, you pass NULL here.
		// AccountName - find the SID for this account
		// Sid - return the sid in this parameter
		public static void GetAccountSid(string SystemName, String AccountName,
										ref IntPtr sid)
		{
			IntPtr DomainName = IntPtr.Zero;
			UInt32 SidLength = 128;
			UInt32 DomainNameLength = 16;

			try
			{
				while (true)
				{
					// Both lengths are rewritten by a failed lookup, so each pass reallocates at
					// the sizes the previous call reported.
					INTEROP_UTIL.alloc_unmanaged_data(ref sid, (int)SidLength);
					// The domain length counts characters, so it is scaled to bytes: 16 chars at a
					// char size of 2 gives 32 bytes.
					INTEROP_UTIL.alloc_unmanaged_data(ref DomainName, 
									(int)(DomainNameLength * Marshal.SystemDefaultCharSize));

					SID_NAME_USE sid_name_use;
					if (ADVAPI32_IMPORTS.LookupAccountName(SystemName, AccountName, 
							sid, ref SidLength, DomainName, 
							ref DomainNameLength, out sid_name_use))
					{
						return;
					}

					// ERROR_INSUFFICIENT_BUFFER
					if (Marshal.GetLastWin32Error() != 122)
					{
						FB_EXCEPTION.throw_fb_win32_last_error_exception("LookupAccountName");
					}
				}
			}
			catch (Exception e)
			{
				// On failure no partial SID is handed back; on success the caller owns the SID and
				// must free it.
				INTEROP_UTIL.free_unmanaged_data(ref sid);
				throw e;
			}
			finally
			{
				INTEROP_UTIL.free_unmanaged_data(ref DomainName);
			}

		}

		public static int SetPrivilegeOnAccount(IntPtr PolicyHandle, IntPtr AccountSid, 
												string PrivilegeName, bool bEnable)
		{
			LSA_UNICODE_STRING privilege_lsa_unicode_string = 
									new LSA_UNICODE_STRING(PrivilegeName);
			if (bEnable)
			{
				return ADVAPI32_IMPORTS.LsaAddAccountRights(PolicyHandle, AccountSid, 
											privilege_lsa_unicode_string, 1);
			}
			else
			{
				// AllRights is false, so only the named privilege is removed.
				return ADVAPI32_IMPORTS.LsaRemoveAccountRights(PolicyHandle, 
							AccountSid, false, privilege_lsa_unicode_string, 1);
			}
		}

		public static int OpenPolicy(string ServerName, ACCESS_TYPES DesiredAccess, 
									out IntPtr PolicyHandle)
		{
			LSA_OBJECT_ATTRIBUTES ObjectAttributes = new LSA_OBJECT_ATTRIBUTES();
			LSA_UNICODE_STRING ServerString;

			if (ServerName != null)
			{
				ServerString = new LSA_UNICODE_STRING(ServerName);
			}
			else
			{
				ServerString = null;
			}


			// A null server string opens the policy on the local system.
			return ADVAPI32_IMPORTS.LsaOpenPolicy(ServerString, ref ObjectAttributes, 
											DesiredAccess, out PolicyHandle);

		}
		public static void set_privilege(	string account_name,
											string privilege_name,
											bool enable)
		{
			IntPtr PolicyHandle   = IntPtr.Zero;
			bool PolicyHandleOpened = false;
			IntPtr AccountSid     = IntPtr.Zero;

			try
			{
				// Open a policy
				int status = OpenPolicy(null, 
										ACCESS_TYPES.POLICY_CREATE_ACCOUNT |
										ACCESS_TYPES.POLICY_LOOKUP_NAMES,
										out PolicyHandle);
				if (status != 0)
				{
					throw_security_error("OpenPolicy", status);
				}

				// Set only after a zero status, so LsaClose never sees a handle that was not
				// opened.
				PolicyHandleOpened = true;

				// get the sid for the account
				GetAccountSid(null, account_name, ref AccountSid);

				// update the account with the privilege
				status = SetPrivilegeOnAccount(PolicyHandle, AccountSid, 
												privilege_name, enable);
				if (status != 0)
				{
					throw_security_error("SetPrivilegeOnAccount", status);
				}
			}
			finally
			{
				INTEROP_UTIL.free_unmanaged_data(ref AccountSid);

				if (PolicyHandleOpened)
				{
					ADVAPI32_IMPORTS.LsaClose(PolicyHandle);
				}
			}
		}

		public static void set_object_security(string object_name, string trustee_name,
					SE_OBJECT_TYPE object_type, ACCESS_MODE access_mode,
					ACCESS_TYPES access_types, ACE_FLAGS ace_flags)
		{
			IntPtr pSD    = IntPtr.Zero;
			IntPtr pNewAc = IntPtr.Zero;
			IntPtr pOldAc = IntPtr.Zero;

			try
			{
				// Only the DACL is requested; owner, group and SACL outputs share this discard
				// variable.
				IntPtr unused;

				// Get a copy of the current SD
				int status = ADVAPI32_IMPORTS.GetNamedSecurityInfo(	object_name,
														object_type,
														SECURITY_INFORMATION.
														DACL_SECURITY_INFORMATION,
														out unused, out unused, out pOldAc, out unused,
														out pSD);
				if (status != 0)
				{
					throw_security_error("GetNamedSecurityInfo", status);
				}

				EXPLICIT_ACCESS new_ea = new EXPLICIT_ACCESS();

				new_ea.grfAccessMode    = access_mode;
				new_ea.grfAccessPermissions = access_types;
				// Only the low 8 bits of the flags survive this cast.
				new_ea.grfInheritance   = (byte)ace_flags;

				new_ea.Trustee.pMultipleTrustee = IntPtr.Zero;
				new_ea.Trustee.MultipleTrusteeOperation = 
									MULTIPLE_TRUSTEE_OPERATION.NO_MULTIPLE_TRUSTEE;
				// With this form, ptstrName is read as an account name rather than a SID.
				new_ea.Trustee.TrusteeForm = TRUSTEE_FORM.TRUSTEE_IS_NAME;
				new_ea.Trustee.TrusteeType   = TRUSTEE_TYPE.TRUSTEE_IS_UNKNOWN;
				new_ea.Trustee.ptstrName = trustee_name;

				// Create a new ACL that merges the new ACE
				// into the existing ACL.
				status = ADVAPI32_IMPORTS.SetEntriesInAcl(1, new_ea, pOldAc, out pNewAc);
				if (status != 0)
				{
					throw_security_error("SetEntriesInAcl", status);
				}

				// Add the new ACL to the SD.
				status = ADVAPI32_IMPORTS.SetNamedSecurityInfo(	object_name, object_type,
												SECURITY_INFORMATION.
												DACL_SECURITY_INFORMATION,
												IntPtr.Zero, IntPtr.Zero,
												pNewAc, IntPtr.Zero);
				if (status != 0)
				{
					throw_security_error("SetNamedSecurityInfo", status);
				}
			}
			finally
			{
				// clean-up memory allocated by the API functions.
				if (pNewAc != IntPtr.Zero)
				{
					KERNEL32_IMPORTS.LocalFree(pNewAc);
				}

				if (pSD != IntPtr.Zero)
				{
					KERNEL32_IMPORTS.LocalFree(pSD);
				}
			}
		}
		static bool platform_win32nt = System.Environment.OSVersion.Platform == PlatformID.Win32NT;

	}
}
