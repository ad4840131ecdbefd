// Stand-in for the DWSingleAR tracking SDK: a camera that sees a picture file (DWARController.cameraPicture),
// read again when the file changes, and a tracker that marks each DWARMarker of its object visible while the
// camera picture matches the marker's reference picture, which Load2 reads from the marker's .dat file.
using System;
using System.IO;
using UnityEngine;

namespace DWSingleAR
{
    public enum MarkerType { NFT }

    public class DWARController : MonoBehaviour
    {
        public string cameraPicture;
        public bool _useColor32;
        public int _videoWidth0, _videoHeight0;
        public Color32[] _videoColor32Array0 = new Color32[0];
        public bool _sceneConfiguredForVideo;
        DateTime pictureTime;
        float[] thumbnail;

        void Start() => StartAR();

        public void StartAR()
        {
            pictureTime = File.GetLastWriteTimeUtc(cameraPicture);
            try
            {
                var picture = PictureMatch.Decode(File.ReadAllBytes(cameraPicture));
                var colors = new Color32[picture.Width * picture.Height];
                for (int i = 0; i < colors.Length; i++)
                    colors[i] = new Color32(picture.Data[i * 4], picture.Data[i * 4 + 1], picture.Data[i * 4 + 2], picture.Data[i * 4 + 3]);
                (_videoWidth0, _videoHeight0, _videoColor32Array0) = (picture.Width, picture.Height, colors);
                thumbnail = PictureMatch.Thumbnail(picture);
                _sceneConfiguredForVideo = true;
            }
            catch (Exception e)
            {
                Debug.Log("Camera picture " + cameraPicture + " unreadable: " + e.Message);
            }
        }

        public void StopAR() => _sceneConfiguredForVideo = false;

        void Update()
        {
            if (_sceneConfiguredForVideo && File.GetLastWriteTimeUtc(cameraPicture) != pictureTime)
                StartAR();
            foreach (var marker in gameObject.GetComponents<DWARMarker>())
            {
                bool visible = _sceneConfiguredForVideo && marker.reference != null
                    && PictureMatch.Difference(thumbnail, marker.reference) < PictureMatch.Threshold;
                if (visible && !marker.visible)
                    marker.isNowFound = true;
                if (!visible && marker.visible)
                    marker.isNowLost = true;
                marker.visible = visible;
            }
        }
    }

    public class DWAROrigin : MonoBehaviour
    {
        DWARMarker[] markers = new DWARMarker[0];

        public void FindMarkers() => markers = gameObject.GetComponents<DWARMarker>();
    }

    public class DWARTrackedObject : MonoBehaviour
    {
        public string MarkerTag;
    }

    public class DWARMarker : MonoBehaviour
    {
        static int lastUID;
        internal float[] reference;
        public string Tag;
        public int UID = -1;
        public MarkerType MarkerType;
        public string NFTDataName;
        public bool Filtered;
        public int FilterSampleRate;
        public float FilterCutoffFreq;
        public float NFTWidth, NFTHeight;
        public bool visible, isNowFound, isNowLost;

        /// <summary>
        /// Loads the marker's reference picture from its .dat file; one that can't be read leaves it unloaded.
        /// </summary>
        public void Load2(string path, string datname, string id)
        {
            try
            {
                var picture = PictureMatch.Decode(File.ReadAllBytes(path));
                (NFTWidth, NFTHeight) = (picture.Width, picture.Height);
                reference = PictureMatch.Thumbnail(picture);
                UID = ++lastUID;
            }
            catch (Exception e)
            {
                Debug.Log("Marker " + id + " not loaded from " + path + ": " + e.Message);
            }
        }
    }
}
