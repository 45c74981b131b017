/*
 * Holds video capture choices and, on construction, asks VideoCapture for the device's supported
 * resolutions and maximum frame rate. One constructor takes a width and height and looks up their
 * index in that list. The other takes an index and reads the width and height from the list. If
 * the device query throws, the error is logged and construction goes on with whatever list came
 * back.
 */
using System;
using System.Collections.Generic;
using Client.Tools;
using Client.Video;
using System.Reflection;

namespace Client.Settings
{
    class VideoSettings
    {
        bool varVideoAuto;
        int varDeviceIndex = -1;
        string varDeviceName = "";

        int varFPS = 15;

        int varWidth = -1;
        int varHeight = -1;

        int varQuality = 30;

        List<Resolution> varSupportedResolutions = new List<Resolution>();
        int varResolutionIndex = -1;
        /// <summary>
        /// Stays -1 unless GetDeviceCaps writes a value through its ref parameter.
        /// </summary>
        int varMaxFPS = -1;

        public VideoSettings(int device, string devicename, int width, int height, int fps, int quality, bool auto)
        {
            varDeviceIndex = device;
            varDeviceName = devicename;
            varFPS = fps;
            varWidth = width;
            varHeight = height;
            varQuality = quality;
            varVideoAuto = auto;
            try
            {
                VideoCapture.GetDeviceCaps(device, ref varSupportedResolutions, ref varMaxFPS);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
            // The first exact match wins. If nothing matches, ResolutionIndex stays -1 while Width
            // and Height keep the values passed in.
            for (int i = 0; i < varSupportedResolutions.Count; i++)
                if (varWidth == varSupportedResolutions[i].Width && varHeight == varSupportedResolutions[i].Height)
                {
                    varResolutionIndex = i;
                    break;
                }
        }

        public VideoSettings(int device, string devicename, int resolutionindex, int fps, int quality, bool auto)
        {
            varDeviceIndex = device;
            varDeviceName = devicename;
            varFPS = fps;
            varQuality = quality;
            varVideoAuto = auto;
            try
            {
                VideoCapture.GetDeviceCaps(device, ref varSupportedResolutions, ref varMaxFPS);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
            // An out-of-range index is dropped, leaving Width, Height and ResolutionIndex all at
            // -1.
            if (resolutionindex >= 0 && resolutionindex < varSupportedResolutions.Count)
            {
                varWidth = varSupportedResolutions[resolutionindex].Width;
                varHeight = varSupportedResolutions[resolutionindex].Height;
                varResolutionIndex = resolutionindex;
            }
        }

        public int DeviceIndex
        {
            get { return varDeviceIndex; }
        }
        public string Device
        {
            get { return varDeviceName; }
        }
        
        public int FPS
        {
            get { return varFPS; }
        }
       
        public int Width
        {
            get { return varWidth; }
        }
        public int Height
        {
            get { return varHeight; }
        }

        public int Quality
        {
            get { return varQuality; }
        }

        /// <summary>
        /// Returns the list itself, so a caller's changes to it show here, but ResolutionIndex is
        /// not recomputed.
        /// </summary>
        public List<Resolution> SupportedResolutions
        {
                get {return varSupportedResolutions;}
        }

        public int ResolutionIndex
        {
            get { return varResolutionIndex; }
        }

        public int MaxFPS
        {
            get { return varMaxFPS; }
        }

        public bool VideoAuto
        {
            get { return varVideoAuto; }
        }
    }
}
