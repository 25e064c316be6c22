/*
 * Keeps three named device profiles with optional pictures for one keyboard type and firmware
 * level. Start loads each slot's name and picture from the keyboard on a background task.
 * SaveProfile writes changed names and pictures back and forwards lighting, macro and macro-colour
 * settings to the other devices. A profile's ID is its list index 0 to 2, and its device slot is
 * ID + 1. Slot records are fixed-size structs tagged with a magic string, and the lock on this
 * instance guards the cached list.
 */
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.FX.Core.Profile;
using NorlaLia_Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace NorlaLia.Core.Device
{
	using Profile = SOLRATRA.FX.Core.Profile.Profile;

	class ProfileDevice
	{
		Common.DeviceManager _deviceManager = null;

		List<Profile> _profiles = null;

		public ProfileDevice(Common.DeviceManager deviceManager)
		{
			_deviceManager = deviceManager;
		}

		public void Start()
		{
			// The firmware version is parsed as hex, so "45" passes the check. A string that fails
			// to parse leaves 0 and loads nothing.
			if (_deviceManager.SettingsDevice.KeyboardType == KeyboardType.M17X_R4)
			{
				ushort version = 0;
				ushort.TryParse(_deviceManager.SettingsDevice.CurrentFirmwareVersion, System.Globalization.NumberStyles.AllowHexSpecifier, null, out version);
				if (version >= 0x45)
				{
					// The lock is held for the whole load, so GetProfiles and SaveProfile wait
					// while it runs.
					Task.Run(() =>
					{
						lock (this)
						{
							_profiles = new List<Profile>();
							_profiles.Add(new Profile(0));
							_profiles.Add(new Profile(1));
							_profiles.Add(new Profile(2));

							// Device slots 1 to 3 fill list entries 0 to 2.
							for (int i = 1; i <= 3; i++)
							{
								byte[] buffer;
								if (KeyboardDevice.GetProfileData(_deviceManager, (KeyboardDevice.ProfileId)i, out buffer))
								{
									// Any exception while decoding a slot is swallowed, so that
									// profile keeps its default name.
									try
									{
										var profileData = buffer.ToStruct<ProfileData>();
										// A record without the expected magic is ignored.
										if (profileData._magic == "intrepid")
											_profiles[i - 1].Name = profileData._name;
									}
									catch
									{

									}
								}
							}
							for (int i = 1; i <= 3; i++)
							{
								byte[] buffer;
								if (KeyboardDevice.GetProfilePictureData(_deviceManager, (KeyboardDevice.ProfileId)i, out buffer))
								{
									try
									{
										var profilePictureData = buffer.ToStruct<ProfilePictureData>();
										if (profilePictureData._magic == "intrepid")
										{
											// Only the first _dataSize bytes of the fixed 516-byte
											// field are kept.
											_profiles[i - 1].Image = new byte[profilePictureData._dataSize];
											System.Array.Copy(profilePictureData._data, _profiles[i - 1].Image, profilePictureData._dataSize);
										}
									}
									catch
									{

									}
								}
							}
						}
					});
				}
			}
		}
		public void Stop()
		{

			lock (this)
			{
				// Clears the cache, so later reads return null until Start loads it again.
				_profiles = null;
			}
		}

		/// <summary>
		/// Reports 3 only for the qualifying keyboard type and firmware, otherwise Failure with 0.
		/// </summary>
		public Result GetMaxNumberOfProfiles(out int maxNumOfProfiles)
		{
			if (_deviceManager.SettingsDevice.KeyboardType == KeyboardType.M17X_R4)
			{
				ushort version = 0;
				ushort.TryParse(_deviceManager.SettingsDevice.CurrentFirmwareVersion, System.Globalization.NumberStyles.AllowHexSpecifier, null, out version);
				if (version >= 0x45)
				{
					maxNumOfProfiles = 3;
					return Result.Success;
				}
			}
			maxNumOfProfiles = 0;
			return Result.Failure;
		}
		/// <summary>
		/// Checks only the keyboard type, so it can return Success with a null list before loading
		/// has run or after Stop.
		/// </summary>
		public Result GetProfiles(out IList<Profile> profiles)
		{
			if (_deviceManager.SettingsDevice.KeyboardType == KeyboardType.M17X_R4)
			{
				lock (this)
				{
					profiles = _profiles;
				}
				return Result.Success;
			}
			profiles = null;
			return Result.Failure;
		}
		public Result SaveProfile(Profile profile)
		{
			if (_deviceManager.SettingsDevice.KeyboardType == KeyboardType.M17X_R4)
			{
				lock (this)
				{
					// Index by ID 0 to 2, while the device calls below use slot ID + 1.
					var p = _profiles[profile.ID];
					if (profile.Name != null)
					{
						if (p.Name != profile.Name)
						{
							ProfileData profileData = new ProfileData();
							profileData._magic = "intrepid";
							profileData._name = profile.Name;
							// A failed write returns at once and skips the picture, lighting and
							// macro steps.
							if (KeyboardDevice.SetProfileData(_deviceManager, (KeyboardDevice.ProfileId)(profile.ID + 1), profileData.ToByteArray()))
								p.Name = profile.Name;
							else
								return Result.Failure;
						}
					}
					if (profile.Image != null)
					{
						if (p.Image == null || !p.Image.SequenceEqual(profile.Image))
						{
							// A larger picture is skipped without error and the call can still
							// return Success.
							if (profile.Image.Length <= 516) // Check if profile image is within the size limit
							{
								ProfilePictureData profilePictureData = new ProfilePictureData();
								profilePictureData._magic = "intrepid";
								profilePictureData._dataSize = profile.Image.Length;
								// The data field always has the full fixed length, zero-padded
								// after the image bytes.
								profilePictureData._data = new byte[516];
								System.Array.Copy(profile.Image, profilePictureData._data, profile.Image.Length);
								if (KeyboardDevice.SetProfilePictureData(_deviceManager, (KeyboardDevice.ProfileId)(profile.ID + 1), profilePictureData.ToByteArray()))
									p.Image = profile.Image;
								else
									return Result.Failure;
							}
						}
					}

					if (profile.LightingProfile != null)
					{
						// An Animation takes precedence, and PredefinedAnimation is used only when
						// Animation is null.
						if (profile.LightingProfile.Animation != null)
						{
							_deviceManager.LightingDevice.PlayAnimation(profile.LightingProfile.Animation, profile.ID + 1);
						}
						else if (profile.LightingProfile.PredefinedAnimation != null)
						{
							_deviceManager.LightingDevice.PlayCustomizedPredifinedAnimation(profile.LightingProfile.PredefinedAnimation, profile.ID + 1);
						}
					}

					if (profile.MacroProfile != null)
					{
						// A null key-action list is sent as an empty list, so the slot's macros
						// are still rewritten.
						_deviceManager.MacroDevice.SetKeyActions(
							profile.MacroProfile.KeyActions ?? new List<ActionPerKey>(),
							false, profile.ID + 1);
					}

					// Colours are applied only when exactly three are given.
					if (profile.MacroModesColors != null && profile.MacroModesColors.Length == 3)
					{
						_deviceManager.LightingDevice.SetColorsForMacroModes(profile.MacroModesColors, profile.ID + 1);
					}

					return Result.Success;
				}
			}
			return Result.Failure;
		}

		/// <summary>
		/// Fixed 540-byte record: a 20-character magic field followed by a 520-character name
		/// field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 20 + 520)]
		public struct ProfileData
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
			public string _magic;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
			public string _name;
		}

		/// <summary>
		/// Also 540 bytes: the magic field, a 4-byte length, then a 516-byte data field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 20 + 4 + 516)]
		public struct ProfilePictureData
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
			public string _magic;
			public Int32 _dataSize;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 516)]
			public byte[] _data;
		}
	}
}
