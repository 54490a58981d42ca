/*
 * Exposes display and desktop-layout operations as static calls that each return a JsonResult, so
 * a caller needs no service instance of its own. Almost every method forwards its string argument,
 * unchanged, to the same-named method on the SystemOper reached through
 * Singleton<SystemOper>.Instance and hands back that method's result. The FancyZones group instead
 * goes through Singleton<FancyZonesService>.Instance. Two of its methods build the JsonResult
 * here, and one turns its text argument into a bool. No method parses, checks or range-limits a
 * value, so any such rules belong to the services.
 */
using System;
using Zalmenia.Com.Lib;
using Zalmenia.Equipment.Option.Lib;
using Zalmenia.Equipment.Option.Lib.FancyZones;

namespace Bridge.Lib
{
    /// <summary>
    /// Bridge has no fields: each call fetches the service through Singleton&lt;T&gt;.Instance at
    /// call time, so every setting and all device state live in those services, never in this
    /// class.
    /// </summary>
    public class Bridge
    {

        /// <summary>
        /// stPictureFormat goes through untouched, so its accepted spelling and values are set
        /// entirely by SystemOper.SetPictureFormat.
        /// </summary>
        public static JsonResult SetPictureFormat(String stPictureFormat)
        {
            return Singleton<SystemOper>.Instance.SetPictureFormat(stPictureFormat);
        }

        //------------------------图像设置--------------------------
        public static JsonResult SetBrightness(String strBrightness)
        {
            return Singleton<SystemOper>.Instance.SetBrightness(strBrightness);
        }
        public static JsonResult SetContrast(String strContrast)
        {
            return Singleton<SystemOper>.Instance.SetContrast(strContrast);
        }
        /// <summary>
        /// Unlike EnableFancyZones, this flag is not turned into a bool here; the raw string, null
        /// included, reaches SystemOper.SetResolutionNotifier.
        /// </summary>
        public static JsonResult SetResolutionNotifier(string flag)
        {
            return Singleton<SystemOper>.Instance.SetResolutionNotifier(flag);
        }
        /// <summary>
        /// The resolution text is passed as one string; splitting it into width and height, if that
        /// happens, is up to SystemOper.
        /// </summary>
        public static JsonResult SetResolution(String stResolution)
        {
            return Singleton<SystemOper>.Instance.SetResolution(stResolution);
        }
        public static JsonResult SetGamma(String stGamma)
        {
            return Singleton<SystemOper>.Instance.SetGamma(stGamma);
        }
        public static JsonResult CleanVision(String cleanVision)
        {
            return Singleton<SystemOper>.Instance.CleanVision(cleanVision);
        }
        public static JsonResult SetECOMode(String ecoMode)
        {
            return Singleton<SystemOper>.Instance.SetECOMode(ecoMode);
        }
        public static JsonResult SetOverDrive(String overDrive)
        {
            return Singleton<SystemOper>.Instance.SetOverDrive(overDrive);
        }
        public static JsonResult SetDCR(String funFlg)
        {
            return Singleton<SystemOper>.Instance.SetDCR(funFlg);
        }
        public static JsonResult SetLowBlueModel(String lowBuleModel)
        {
            return Singleton<SystemOper>.Instance.SetLowBlueModel(lowBuleModel);
        }
        public static JsonResult SetDCBModel(String dBCModel)
        {
            return Singleton<SystemOper>.Instance.SetDCBModel(dBCModel);
        }
        /// <summary>
        /// value is forwarded as given, so an empty or null string reaches SystemOper.SetHDR
        /// unchanged.
        /// </summary>
        public static JsonResult SetHDR(String value)
        {
            return Singleton<SystemOper>.Instance.SetHDR(value);
        }

        //-------------------------------------输入源------------------------
        public static JsonResult SetInputSource(String source)
        {
            // source is handed over unchanged; matching it to an input is done by SystemOper.
            return Singleton<SystemOper>.Instance.SetInputSource(source);
        }

        //---------------------设备设置---------------------------------//
        //------------------计时------------------//
        public static JsonResult SetActivationTimer(String flg)
        {
            // flg stays a string here, so any conversion to an on or off state is done by
            // SystemOper.
            return Singleton<SystemOper>.Instance.SetActivationTimer(flg);
        }
        public static JsonResult SetStandbyTimer(String time)
        {
            return Singleton<SystemOper>.Instance.SetStandbyTimer(time);
        }
        public static JsonResult SetShutdownTimer(String time)
        {
            return Singleton<SystemOper>.Instance.SetShutdownTimer(time);
        }
        public static JsonResult SetActivationShutdown(String flg)
        {
            return Singleton<SystemOper>.Instance.SetActivationShutdown(flg);
        }
        /// <summary>
        /// hourMinute travels as a single string; Bridge neither splits it into hour and minute nor
        /// checks their ranges.
        /// </summary>
        public static JsonResult SetHourMinute(String hourMinute)
        {
            return Singleton<SystemOper>.Instance.SetHourMinute(hourMinute);
        }
        /// <summary>
        /// weeks is passed as one string, so how several days are packed into it is set by
        /// SystemOper.SetDayOfWeeks.
        /// </summary>
        public static JsonResult SetDayOfWeeks(String weeks)
        {
            return Singleton<SystemOper>.Instance.SetDayOfWeeks(weeks);
        }

        //-------------------色彩设置--------------------------//
        public static JsonResult SetRed(String strRed)
        {
            return Singleton<SystemOper>.Instance.SetRed(strRed);
        }
        public static JsonResult SetGreen(String strGreen)
        {
            return Singleton<SystemOper>.Instance.SetGreen(strGreen);
        }
        public static JsonResult SetBlue(String strBlue)
        {
            return Singleton<SystemOper>.Instance.SetBlue(strBlue);
        }
        public static JsonResult SetColorTemplate(String stColorTemplate)
        {
            return Singleton<SystemOper>.Instance.SetColorTemplate(stColorTemplate);
        }
        /// <summary>
        /// Takes no argument: which values count as the RGB defaults is decided inside
        /// SystemOper.ResetRGB.
        /// </summary>
        public static JsonResult ResetRGB()
        {
            return Singleton<SystemOper>.Instance.ResetRGB();
        }

        //----------------------电源------------------------//
        public static JsonResult SetDisplayPowerSaving()
        {
            // Like SetDisplayPowerSchedule, SetDisplayPowerOff and SetDisplayPowerStandby, this
            // takes no argument, so the action depends only on SystemOper's own state.
            return Singleton<SystemOper>.Instance.SetDisplayPowerSaving();
        }
        public static JsonResult SetDisplayPowerSchedule()
        {
            return Singleton<SystemOper>.Instance.SetDisplayPowerSchedule();
        }
        public static JsonResult SetDisplayPowerIdleTimer(String strIdleTimer)
        {
            return Singleton<SystemOper>.Instance.SetDisplayPowerIdleTimer(strIdleTimer);
        }
        public static JsonResult SetDisplayPowerTimer(String strPowerTimer)
        {
            return Singleton<SystemOper>.Instance.SetDisplayPowerTimer(strPowerTimer);
        }
        public static JsonResult SetDisplayPowerOffTime(String strPowerOffTime)
        {
            return Singleton<SystemOper>.Instance.SetDisplayPowerOffTime(strPowerOffTime);
        }
        public static JsonResult SetDisplayPowerOff()
        {
            return Singleton<SystemOper>.Instance.SetDisplayPowerOff();
        }
        public static JsonResult SetDisplayPowerStandby()
        {
            return Singleton<SystemOper>.Instance.SetDisplayPowerStandby();
        }

        //----------------------------声音设置--------------------------//
        public static JsonResult SetMute(String strMute)
        {
            return Singleton<SystemOper>.Instance.SetMute(strMute);
        }
        public static JsonResult SetVolume(String strVolume)
        {
            return Singleton<SystemOper>.Instance.SetVolume(strVolume);
        }
        //----------------------设置显示--------------------------//
        public static JsonResult AutoVGA()
        {
            // Takes no argument and returns SystemOper.AutoVGA's JsonResult as is.
            return Singleton<SystemOper>.Instance.AutoVGA();
        }
        public static JsonResult SetClock(String strClock)
        {
            return Singleton<SystemOper>.Instance.SetClock(strClock);
        }
        public static JsonResult SetHPosition(String strHPosition)
        {
            return Singleton<SystemOper>.Instance.SetHPosition(strHPosition);
        }
        public static JsonResult SetVPosition(String strVPosition)
        {
            return Singleton<SystemOper>.Instance.SetVPosition(strVPosition);
        }
        public static JsonResult SetPhase(String strPhase)
        {
            return Singleton<SystemOper>.Instance.SetPhase(strPhase);
        }
        /// <summary>
        /// The four Reset wrappers here take no argument, so the value each one restores comes from
        /// SystemOper.
        /// </summary>
        public static JsonResult ResetPhase()
        {
            return Singleton<SystemOper>.Instance.ResetPhase();
        }
        public static JsonResult ResetClock()
        {
            return Singleton<SystemOper>.Instance.ResetClock();
        }
        public static JsonResult ResetHPosition()
        {
            return Singleton<SystemOper>.Instance.ResetHPosition();
        }
        public static JsonResult ResetVPosition()
        {
            return Singleton<SystemOper>.Instance.ResetVPosition();
        }


        //------------------显示方向--------------------//
        public static JsonResult SetOrientation(String strOrientation)
        {
            return Singleton<SystemOper>.Instance.SetOrientation(strOrientation);
        }

        //-----------------语言设置------------------//
        public static JsonResult SetLanguage(String strLanguage)
        {
            return Singleton<SystemOper>.Instance.SetLanguage(strLanguage);
        }

        //----------------------------系统信息-------------------------------//

        //-------重置-------//
        public static JsonResult Reset()
        {
            // Calls SystemOper.Reset with no argument; what it restores is decided there.
            return Singleton<SystemOper>.Instance.Reset();
        }
        //-------切换显示器-------//
        public static JsonResult SwitchDisplay(String strDisplayName)
        {
            // strDisplayName is passed unchanged, so matching it to a display is done by
            // SystemOper.SwitchDisplay.
            return Singleton<SystemOper>.Instance.SwitchDisplay(strDisplayName);
        }
        //-------重新扫描-------//
        public static JsonResult Rescan()
        {
            return Singleton<SystemOper>.Instance.Rescan();
        }

        //-------读取显示器方向-------//
        public static JsonResult ReadOSD_MonitorOrientation()
        {

            // Of the SystemOper wrappers, only this one calls a method whose name differs from its
            // own: it returns SystemOper.ReadScreenOrientation's result.
            return Singleton<SystemOper>.Instance.ReadScreenOrientation();
        }

        // Set whether FancyZones is enabled
        public static JsonResult EnableFancyZones(string enable)
        {
            // The comparison is case-sensitive and exact, so only "true" enables; "True", "1" or
            // "" disable. A null enable throws a NullReferenceException before the service is
            // reached.
            Singleton<FancyZonesService>.Instance.EnableFancyZones(enable.Equals("true"));
            // Any result from EnableFancyZones is ignored, so the caller's JsonResult is the one
            // GetFancyZonesData builds after the change.
            return GetFancyZonesData(); // This call returns the updated FancyZones data
        }

        // Start the FancyZones layout editor
        public static JsonResult StartFancyZonesEditor()
        {
            // Unlike the forwarding wrappers, the JsonResult is made here: only Tag is set, from
            // the editor-start call, and every other property keeps its default.
            return new JsonResult() { Tag = Singleton<FancyZonesService>.Instance.StartFancyZonesEditor() };
        }

        // Get FancyZones version
        public static JsonResult GetFancyZonesVersion()
        {
            // Uses the same pattern as StartFancyZonesEditor: the version result is placed in Tag
            // of a new JsonResult.
            return new JsonResult() { Tag = Singleton<FancyZonesService>.Instance.GetFancyZonesVersion() };
        }

        // Get FancyZones data
        public static JsonResult GetFancyZonesData()
        {
            // Also used by EnableFancyZones to build its reply, so a change here alters both
            // methods' results.
            return Singleton<FancyZonesService>.Instance.GetFancyZonesData();
        }

        // Set a FancyZones module setting
        public static JsonResult SetFancyZonesSetting(string settingName, string settingValue)
        {
            // Both strings go to the service unchanged; mapping settingName to a setting and
            // checking settingValue happen there.
            return Singleton<FancyZonesService>.Instance.SetFancyZonesSetting(settingName, settingValue);
        }

        public static JsonResult GetFirmwareData()
        {
            // Returns SystemOper.GetFirmwareData's JsonResult without wrapping it.
            return Singleton<SystemOper>.Instance.GetFirmwareData();
        }
        public static JsonResult UpdateFirmware(string binPath)
        {
            // binPath is forwarded without any check that the file exists.
            return Singleton<SystemOper>.Instance.UpdateFirmware(binPath);
        }

        //----------------------分离遥控器部件--------------------
        public static JsonResult GetRemoteControlDeviceBodyData()
        {
            // Returns SystemOper's JsonResult for the device body data unchanged.
            return Singleton<SystemOper>.Instance.GetRemoteControlDeviceBodyData();
        }
        public static JsonResult GetRemoteControlSupportData()
        {
            // Like the other remote-control getters, it takes no argument and returns the
            // SystemOper result as is.
            return Singleton<SystemOper>.Instance.GetRemoteControlSupportData();
        }

        //----------------------遥控器配置--------------------
        public static JsonResult GetRemoteControlConfigData()
        {
            // Forwards with no argument and returns SystemOper.GetRemoteControlConfigData's result
            // unchanged.
            return Singleton<SystemOper>.Instance.GetRemoteControlConfigData();
        }
    }
}
