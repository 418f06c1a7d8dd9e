/*
 * Builds a machine identity string from WMI. It joins the first ProcessorId found with the volume
 * serial number of the Windows system drive, using an underscore. The result is computed once and
 * then cached in a static field.
 */
using System;
using System.Management;

public static class SystemIdentity
{
	private static string systeminfo;
	public static string GetIdentity()
	{
		// Once set, the cached value is returned without querying WMI again.
		if (systeminfo != null)
		{
			return systeminfo;
		}
		string card = GetProcessorName();
		string harddrive = GetMachineSerial();
		systeminfo = string.Format("{0}_{1}", card, harddrive);
		return systeminfo;
	}

	public static string ScanBoardProperties()
	{
		string id = string.Empty;
		using (ManagementClass mbs = new ManagementClass("Win32_BaseBoard"))
		using (ManagementObjectCollection mbsList = mbs.GetInstances())
		{
			foreach (ManagementObject mo in mbsList)
			{
				if (id.Length == 0)
				{
					PropertyDataCollection.PropertyDataEnumerator e = mo.Properties.GetEnumerator();
					while (e.MoveNext())
					{
					}
				}
			}
		}
		return id;
	}

	/// <summary>
	/// Reads the volume serial number of the logical disk whose DeviceID is the drive of windir,
	/// such as "C:", falling back to a fixed path when the variable is unset.
	/// </summary>
	public static string GetMachineSerial()
	{
		string serial;
		string env = Environment.GetEnvironmentVariable("windir");
		if (string.IsNullOrEmpty(env))
		{
			env = "C:\\Windows";
		}
		// The WMI object path names the drive, for example Win32_LogicalDisk.DeviceID="C:".
		using (ManagementObject mgmt = new ManagementObject(@"Win32_LogicalDisk.DeviceID=""" + System.IO.Path.GetPathRoot(env).TrimEnd('\\') + @""""))
		{
			mgmt.Get();
			serial = mgmt["VolumeSerialNumber"].ToString();
		}
		return serial;
	}

	public static string GetProcessorName()
	{
		string cpuid = string.Empty;
		using (ManagementClass mbs = new ManagementClass("win32_processor"))
		using (ManagementObjectCollection mbsList = mbs.GetInstances())
		{
			foreach (ManagementObject mo in mbsList)
			{
				// Only the first processor that reports a non-null ProcessorId counts; later ones
				// are skipped.
				if (cpuid.Length == 0 && mo["ProcessorId"] != null)
				{
					cpuid = mo["ProcessorId"].ToString();
				}
				// Each enumerated object is disposed as soon as it has been read.
				mo.Dispose();
			}
			// This fixed ProcessorId value is removed, so a processor that reports exactly that
			// value adds an empty processor part.
			cpuid = cpuid.Replace("BFEBFBFF000206A7", string.Empty);
		}
		return cpuid;
	}

	public static string ScanBiosProperties()
	{
		string id = string.Empty;
		using (ManagementClass mbs = new ManagementClass("Win32_BIOS"))
		using (ManagementObjectCollection mbsList = mbs.GetInstances())
		{
			foreach (ManagementObject mo in mbsList)
			{
				if (id.Length == 0)
				{
					PropertyDataCollection.PropertyDataEnumerator e = mo.Properties.GetEnumerator();
					while (e.MoveNext())
					{
					}
				}
			}
		}
		return id;
	}
}
