/*
 * Turns key-action assignments and macro-mode changes into keyboard device commands, deferring
 * both through callbacks registered on the device manager's SynchronizedQueue. SetKeyActions and
 * SetCurrentMacroMode only enqueue a request. The paired duplicate-finder callback is consulted
 * about each new request, and the processor callback later does the device work. Key actions are
 * flattened into one MacroData per key and mode, each filled with make, break and delay steps
 * closed by an end step, and the list is sent with KeyboardDevice.SetMacroKey. The actions last
 * applied to the first profile are cached for CurrentActionsPerKey under a lock on this instance.
 */
using AWCC.Macro.Engine;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaLia.Core.Device
{
	class MacroDevice
	{
		DeviceManager _deviceManager = null;

		/// <summary>
		/// Enqueue delegate returned by RegisterCallBack; invoking it hands the request to the
		/// queue rather than running setKeyActionsEntryProcessorCallBack directly.
		/// </summary>
		Action<ActionPerKeyWithProfileId> _setKeyActionsQueuer = null;
		/// <summary>
		/// Payload for one queued SetKeyActions request, carrying the caller's int profile id
		/// already cast to KeyboardDevice.ProfileId.
		/// </summary>
		private class ActionPerKeyWithProfileId
		{
			public KeyboardDevice.ProfileId profileId;
			public IList<ActionPerKey> actionsPerKey;
			public bool isTemporal;
		}

		Action<int> _setCurrentMacroModeQueuer = null;

		/// <summary>
		/// Stays null until a request for the first profile has been processed; requests for other
		/// profiles never replace it.
		/// </summary>
		IList<ActionPerKey> _currentActionsPerKey = null;
		internal IList<ActionPerKey> CurrentActionsPerKey
		{
			get
			{
				// Uses the same lock as the processor's write, so a reader sees either the old
				// list or the new one.
				lock (this)
				{
					return _currentActionsPerKey;
				}
			}
		}

		public MacroDevice(DeviceManager deviceManager)
		{
			_deviceManager = deviceManager;
			// Each RegisterCallBack pairs a duplicate finder with a processor for one payload type
			// and returns the delegate used to enqueue that type.
			_setKeyActionsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<ActionPerKeyWithProfileId>(setKeyActionsDuplicateEntryFinderCallBack, setKeyActionsEntryProcessorCallBack);
			_setCurrentMacroModeQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<int>(setCurrentMacroModeDuplicateEntryFinderCallBack, setCurrentMacroModeEntryProcessorCallBack);
		}
		public void Start()
		{
		}
		public void Stop()
		{
		}

		public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal, int profileId)
		{
			// Success is returned as soon as the request is queued, so a failed device write later
			// on is not reported to the caller.
			_setKeyActionsQueuer.Invoke(new ActionPerKeyWithProfileId() { actionsPerKey = actionsPerKey, isTemporal = isTemporal, profileId = (KeyboardDevice.ProfileId)profileId });
			return Result.Success;
		}

		/// <summary>
		/// Device key modes are one higher than mode IDs: keyMode 1 gives 0 and keyMode 3 gives 2.
		/// When the status cannot be read it returns 0, which looks the same as mode 0.
		/// </summary>
		public int GetCurrentMacroMode()
		{
			KeyboardDevice.ProfileId profileId;
			KeyboardDevice.KeyMode keyMode;
			KeyboardDevice.LanguageMode languageMode;
			KeyboardDevice.WelcomeMode welcomeMode;
			KeyboardDevice.LockKeyStatus lockKeyStatus;
			KeyboardDevice.ReportRate reportRate;
			if (KeyboardDevice.GetStatus(_deviceManager, out profileId, out keyMode, out languageMode, out welcomeMode, out lockKeyStatus, out reportRate))
				return ((int)keyMode) - 1;
			return 0;
		}

		public void SetCurrentMacroMode(int modeID)
		{
			_setCurrentMacroModeQueuer.Invoke(modeID);
		}

		/// <summary>
		/// For any profile other than First it always returns false. For First it ignores the new
		/// entry's contents and returns true whenever the comparison array holds at least one
		/// element.
		/// </summary>
		bool setKeyActionsDuplicateEntryFinderCallBack(ActionPerKeyWithProfileId actionsPerKeyWithProfileId, ActionPerKeyWithProfileId[] actionsPerKeyToCompareArray, IEnumerable<object> allValues)
		{
			if (actionsPerKeyWithProfileId.profileId != KeyboardDevice.ProfileId.First)
				return false;
			
			// Add it to the queue caller list if it is not already contained, otherwise just discart this function call
			if (actionsPerKeyToCompareArray.Length > 0)
				return true;
			else
				return false;
		}
		/// <summary>
		/// Runs on the queue: builds the MacroData list for every key and mode, updates the
		/// first-profile cache, then writes the whole list to the device in one SetMacroKey call.
		/// </summary>
		void setKeyActionsEntryProcessorCallBack(ActionPerKeyWithProfileId actionsPerKeyWithProfileId)
		{
			// Selects the first profile in settings before its macros are written; other profiles
			// are written without changing the selection.
			if (actionsPerKeyWithProfileId.profileId == KeyboardDevice.ProfileId.First)
				_deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);
			IList<ActionPerKey> actionsPerKey = actionsPerKeyWithProfileId.actionsPerKey;
			List<KeyboardDevice.MacroData> macroDataList = new List<KeyboardDevice.MacroData>();
			foreach (var actionPerKey in actionsPerKey)
			{
				if (actionPerKey.ActionPerMode.Count > 0)
				{
					foreach (var actionPerMode in actionPerKey.ActionPerMode)
					{
						// If the repeat option matches none of the branches below, the mode stays
						// Disable and the count stays 0.
						KeyboardDevice.MacroMode macroMode = KeyboardDevice.MacroMode.Disable;
						byte maxRepeatCount = 0;
						var keyAction = actionPerMode.Macro;
						if (keyAction.ActionType == ActionType.KEYSTROKE)
						{
							var keystrokeAction = (Keystroke)keyAction;
							if (keystrokeAction.RepeatOption == RepeatOption.RunOnce)
							{
								macroMode = KeyboardDevice.MacroMode.Repeat;
								// RunOnce is sent as Repeat with a count of 1, and that count is
								// written back onto the caller's Keystroke object.
								keystrokeAction.MaxRepeatCount = 1;
							}
							else if (keystrokeAction.RepeatOption == RepeatOption.InfiniteWhilePress)
							{
								macroMode = KeyboardDevice.MacroMode.Pressed;
							}
							else if (keystrokeAction.RepeatOption == RepeatOption.Toggle)
							{
								macroMode = KeyboardDevice.MacroMode.Toggle;
							}
							else if (keystrokeAction.RepeatOption == RepeatOption.Repeat)
							{
								macroMode = KeyboardDevice.MacroMode.Repeat;
							}
							// The cast keeps only the low byte, so a count of 300 is sent as 44.
							maxRepeatCount = (byte)keystrokeAction.MaxRepeatCount;
						}
						else if (keyAction.ActionType == ActionType.MACRO)
						{
							var macroAction = (SOLRATRA.FX.Core.Macro.Macro)keyAction;
							if (macroAction.RepeatOption == RepeatOption.RunOnce)
							{
								macroMode = KeyboardDevice.MacroMode.Repeat;
								macroAction.MaxRepeatCount = 1;
							}
							else if (macroAction.RepeatOption == RepeatOption.InfiniteWhilePress)
							{
								macroMode = KeyboardDevice.MacroMode.Pressed;
							}
							else if (macroAction.RepeatOption == RepeatOption.Toggle)
							{
								macroMode = KeyboardDevice.MacroMode.Toggle;
							}
							else if (macroAction.RepeatOption == RepeatOption.Repeat)
							{
								macroMode = KeyboardDevice.MacroMode.Repeat;
							}
							maxRepeatCount = (byte)macroAction.MaxRepeatCount;
						}
						else
						{
							// Action types other than KEYSTROKE and MACRO produce no MacroData for
							// that mode.
							continue;
						}

						// KeyID is also narrowed to a byte.
						KeyboardDevice.MacroData macroData = new KeyboardDevice.MacroData((byte)actionPerKey.KeyID, macroMode, maxRepeatCount, actionPerMode.ModeID);
						macroDataList.Add(macroData);

						IList<MacroEvent> macroEvents = null;
						if (keyAction.ActionType == ActionType.KEYSTROKE)
						{
							var keyStroke = (Keystroke)keyAction;
							macroEvents = new List<MacroEvent>();
							List<ushort> modifiersList = new List<ushort>();
							List<ushort> keysList = new List<ushort>();
							// Rebuilds the press order from the recorded events, which are only
							// sorted into modifiers and other keys: Shift then A becomes Shift
							// down, A down, A up, Shift up. Non-keyboard events are dropped.
							foreach (var macroEvent in keyStroke.Events)
							{
								if (macroEvent.Type == MacroEventType.KEYBOARD)
								{
									if (isModifierKey(((KeyboardEvent)macroEvent).VirtualKey))
										modifiersList.Add(((KeyboardEvent)macroEvent).VirtualKey);
									else
										keysList.Add(((KeyboardEvent)macroEvent).VirtualKey);
								}
							}

							foreach (var modifierKey in modifiersList)
							{
								// Flags 0 is read at the Flags check further down as a key make
								// (press).
								var keyboardEvent = new KeyboardEvent(Guid.Empty, modifierKey, 0, 0, 0, 0, "");
								macroEvents.Add(keyboardEvent);
							}

							foreach (var key in keysList)
							{
								var keyboardEvent = new KeyboardEvent(Guid.Empty, key, 0, 0, 0, 0, "");
								macroEvents.Add(keyboardEvent);

								// Flags 1 sets bit 0, which that check reads as a key break
								// (release).
								keyboardEvent = new KeyboardEvent(Guid.Empty, key, 0, 0, 1, 0, "");
								macroEvents.Add(keyboardEvent);
							}

							// Key up modifiers
							modifiersList.Reverse();
							// Modifiers are released in reverse press order, so Ctrl, Shift
							// pressed gives Shift up, then Ctrl up.
							foreach (var modifierKey in modifiersList)
							{
								var keyboardEvent = new KeyboardEvent(Guid.Empty, modifierKey, 0, 0, 1, 0, "");
								macroEvents.Add(keyboardEvent);
							}

							if (keyStroke.Delay > 0)
							{
								// At most one delay is appended, after every key release.
								var timeSpanEvent = new TimeSpanEvent(Guid.Empty, keyStroke.Delay);
								// Force all delays to be in the end of the macro
								macroEvents.Add(timeSpanEvent);
							}
						}
						else if (keyAction.ActionType == ActionType.MACRO)
						{
							// Macro events are used as recorded, in their stored order, without
							// the reordering done for keystrokes.
							macroEvents = ((SOLRATRA.FX.Core.Macro.Macro)keyAction).Events;
						}
						if (macroEvents != null)
						{
							foreach (var macroEvent in macroEvents)
							{
								// Each event becomes exactly one MacroKeyData step, in event
								// order.
								if (macroEvent.Type == MacroEventType.DELAY)
								{
									var timeSpanEvent = (TimeSpanEvent)macroEvent;
									KeyboardDevice.MacroKeyData macroKeyData = new KeyboardDevice.MacroKeyData();
									macroData._macroKeyDataList.Add(macroKeyData);
									macroKeyData.SetDelay(timeSpanEvent.Milliseconds);
								}
								else
								{
									var keyboardEvent = (KeyboardEvent)macroEvent;
									KeyboardDevice.MacroKeyData macroKeyData = new KeyboardDevice.MacroKeyData();
									macroData._macroKeyDataList.Add(macroKeyData);
									// Bit 0 of Flags selects a break; any value with that bit
									// clear is sent as a make.
									if ((keyboardEvent.Flags & 0x00000001) == 0)
										macroKeyData.SetNormalKeyMake(keyboardEvent.VirtualKey);
									else
										macroKeyData.SetNormalKeyBreak(keyboardEvent.VirtualKey);
								}
							}
							{
								// Every event list is closed with an end step, so an empty list
								// still yields one step.
								KeyboardDevice.MacroKeyData macroKeyData = new KeyboardDevice.MacroKeyData();
								macroData._macroKeyDataList.Add(macroKeyData);
								macroKeyData.SetEnd();
							}
						}
					}
				}
			}

			lock (this)
			{
				if (actionsPerKeyWithProfileId.profileId == KeyboardDevice.ProfileId.First)
					_currentActionsPerKey = actionsPerKey;
			}
			// Called after the lock is released.
			KeyboardDevice.SetMacroKey(_deviceManager, actionsPerKeyWithProfileId.profileId, macroDataList, _deviceManager.SettingsDevice.IsMacroSaveStatusSupported);
		}

		/// <summary>
		/// Ignores modeID itself: any element in the comparison array counts as a match.
		/// </summary>
		bool setCurrentMacroModeDuplicateEntryFinderCallBack(int modeID, int[] modeIDToCompareArray, IEnumerable<object> allValues)
		{
			// Add it to the queue caller list if it is not already contained, otherwise just discart this function call
			if (modeIDToCompareArray.Length > 0)
				return true;
			else
				return false;
		}
		void setCurrentMacroModeEntryProcessorCallBack(int modeID)
		{
			// Forces the first profile before reading the status, so the mode is read and changed
			// on that profile.
			_deviceManager.SettingsDevice.SetProfileId(KeyboardDevice.ProfileId.First);

			KeyboardDevice.ProfileId profileId;
			KeyboardDevice.KeyMode keyMode;
			KeyboardDevice.LanguageMode languageMode;
			KeyboardDevice.WelcomeMode welcomeMode;
			KeyboardDevice.LockKeyStatus lockKeyStatus;
			KeyboardDevice.ReportRate reportRate;
			if (KeyboardDevice.GetStatus(_deviceManager, out profileId, out keyMode, out languageMode, out welcomeMode, out lockKeyStatus, out reportRate))
			{
				// Writes only when the mode differs, e.g. modeID 1 needs keyMode 2, and sends back
				// the other status fields exactly as read.
				if (((int)keyMode) != (modeID + 1))
					KeyboardDevice.SetStatus(_deviceManager, profileId, (KeyboardDevice.KeyMode)(modeID + 1), languageMode, welcomeMode, lockKeyStatus, reportRate);
			}
		}

		/// <summary>
		/// Used only as a set of values for isModifierKey.
		/// </summary>
		enum ModifierKeys : ushort
		{
			Shift = 0x10,
			Control = 0x11,
			Menu = 0x12,
			LeftWindows = 0x5B,
			RightWindows = 0x5C,
			LeftShift = 0xA0,
			RightShift = 0xA1,
			LeftControl = 0xA2,
			RightControl = 0xA3,
			LeftMenu = 0xA4,
			RightMenu = 0xA5
		}

		private static bool isModifierKey(ushort virtualKey)
		{
			// IsDefined compares against the enum's ushort values, so any value not listed is
			// treated as an ordinary key.
			return Enum.IsDefined(typeof(ModifierKeys), virtualKey);
		}
	}

	/// <summary>
	/// Marshaling helpers that copy a blittable-layout struct to or from a byte array through a
	/// pinned GCHandle.
	/// </summary>
	static class ArrayExtention
	{
		public static byte[] ToByteArray<T>(this T structure)
			where T : struct
		{
			// The array length comes from Marshal.SizeOf, which honours the struct's StructLayout
			// Size.
			byte[] result = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure)];
			System.Runtime.InteropServices.GCHandle pinnedArray = new System.Runtime.InteropServices.GCHandle();
			try
			{
				pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(result, System.Runtime.InteropServices.GCHandleType.Pinned);
				// Passing false means no previous contents at the address are released before the
				// struct is written.
				System.Runtime.InteropServices.Marshal.StructureToPtr(structure, pinnedArray.AddrOfPinnedObject(), false);
			}
			finally
			{
				// The finally block frees the pin even when marshaling throws, and IsAllocated
				// skips the free when Alloc itself failed.
				if (pinnedArray.IsAllocated)
					pinnedArray.Free();
			}
			return result;
		}
		public static T ToStruct<T>(this byte[] buffer)
			where T : struct
		{
			T structure = new T();
			System.Runtime.InteropServices.GCHandle pinnedArray = new System.Runtime.InteropServices.GCHandle();
			try
			{
				pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
				// The struct is read from the start of the pinned buffer using its marshaled
				// layout.
				structure = System.Runtime.InteropServices.Marshal.PtrToStructure<T>(pinnedArray.AddrOfPinnedObject());
			}
			finally
			{
				if (pinnedArray.IsAllocated)
					pinnedArray.Free();
			}
			return structure;
		}
	}
}
