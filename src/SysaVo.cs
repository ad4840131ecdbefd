/*
 * Drives cloud-backed NFT marker tracking for a Unity AR scene. On start it clears and recreates
 * the local marker folder and posts the app key and secret to get a token. Once the token arrives,
 * Update syncs every local marker folder against server MD5 checksums, downloads changed files and
 * then loads each marker. While tracking, Update polls markers for found and lost events; every
 * two seconds with nothing visible, it uploads a scaled camera frame for cloud recognition, and a
 * recognised id is downloaded into its own folder and loaded with a model pivot. The shared
 * cloudBlocked flag gates further uploads across all coroutines, and empty virtual hooks let
 * subclasses react at each stage.
 */
using UnityEngine;
using DWSingleAR;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
namespace SysaVo
{
    /// <summary>
    /// Subclasses override the empty virtual hooks near the end to react to recognition, download
    /// and loading steps; the base class only manages markers and files.
    /// </summary>
    public class SysaVo : MonoBehaviour
    {
        public string appKey;
        public string secret;
        /// <summary>
        /// Folder name under streamingAssetsPath or temporaryCachePath in which each marker id gets
        /// its own subfolder; several paths below spell it out as a literal "/NFTMarkers" instead
        /// of using this constant.
        /// </summary>
        public const string markerDir = "NFTMarkers"; 
        /// <summary>
        /// Marker ids whose folders are created at sync time when missing, so the server is asked
        /// about them even with nothing cached locally.
        /// </summary>
        public string[] presetMarkIds;
        /// <summary>
        /// Delay passed to WaitForSeconds after a cloud marker is added; with zero the coroutine
        /// just resumes on a later frame.
        /// </summary>
        private const int restTime = 0;
        private const int _NUM = 1;
        /// <summary>
        /// Both references are looked up by the same name in Start, so controller calls and marker
        /// components all go to one GameObject.
        /// </summary>
        private GameObject TusdwControl;
        private GameObject Sceneroot ;
        /// <summary>
        /// Reused between captures; savePicture destroys the old textures before allocating new
        /// ones because Unity textures hold native memory that garbage collection alone does not
        /// release.
        /// </summary>
        Texture2D frameTexture; 
	    Texture2D uploadTexture;
        private string deletepath;
        public string urltoken = "https://203.0.113.10/interface.php/V1/Service/checkApp";
        public string urlRequestMd5 = "https://203.0.113.10/interface.php/V1/Check/getId";
        public string urlRequestFile = "https://203.0.113.10/interface.php/V1/Check/findFile";
        public string urladd = "https://203.0.113.10/interface.php/V1/SavePhotos/saveAvatar";
        /// <summary>
        /// Static copy of resultinfo from the most recent Color32 upload; holds "0" until such an
        /// upload returns.
        /// </summary>
        public static string jsonBackInfo = "0";
        private string dpath = "";
        /// <summary>
        /// While true, Update starts no cloud upload. It is set on token failure, on a failed
        /// marker sync and during every upload; only a good token in CheckApp or an error-free
        /// upload clears it.
        /// </summary>
        private bool cloudBlocked = false;
        /// <summary>
        /// Session token from CheckApp, sent with every later request; empty until the token call
        /// succeeds.
        /// </summary>
        private string token = "";
        private bool ifnewmarker = false;
        /// <summary>
        /// Set once a token arrives; Update then runs the one-time local marker sync.
        /// </summary>
        private bool isRun =false;
        [SerializeField]
        public bool _allMarkerReady = false;
        public bool allMarkerReady
        {
            get
            {
                // An empty dictionary yields true, so this reports ready before any marker folder
                // is registered. Each read also stores the result in the serialized field.
                bool result =true;
                foreach (bool isload in listMarkState.Values)
                {
                    if (!isload)
                    {
                        result = false;
                        break;
                    }
                }

                return _allMarkerReady = result;
            }
        }

        [SerializeField]
        public DirectoryInfo _markerFolderInfo = null;
        public DirectoryInfo  markerFolderInfo
        {
            get
            {
                return _markerFolderInfo;
            }
        }

        /// <summary>
        /// Per marker id: false once its folder is scanned, true after CheckUpdateMarker finishes
        /// with loaded still set.
        /// </summary>
        Dictionary<string, bool> listMarkState = new Dictionary<string, bool>();



        private void Start()
        {
            TusdwControl = GameObject.Find("TW_ARControl");
            Sceneroot = GameObject.Find("TW_ARControl");
            // On Android the iPhone check below also takes its else branch, so both the cache
            // folder and the streamingAssets folder are cleared; OnApplicationQuit repeats the
            // same pattern.
            if (Application.platform == RuntimePlatform.Android)
            {
                DeleteDirectory(Application.temporaryCachePath+ "/NFTMarkers");
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                DeleteDirectory(Path.Combine(Application.temporaryCachePath, markerDir));
            }
            else
            {
                DeleteDirectory(Application.streamingAssetsPath+ "/NFTMarkers");
            }
            // The token request runs asynchronously. The folders below are created before it
            // returns, and the sync that reads them waits for isRun.
            StartCoroutine(CheckApp(false));
            // CreateFolder concatenates without a separator, hence the leading slash here and the
            // empty folder name below.
            CreateFolder(Application.streamingAssetsPath, "/NFTMarkers");
            if (Application.platform == RuntimePlatform.Android)
            {
                CreateFolder(Application.temporaryCachePath, "/NFTMarkers");
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                CreateFolder(Path.Combine(Application.temporaryCachePath, markerDir), "");
            }
        }

        /// <summary>
        /// Allows cloud uploads from Update; set by a successful token and again after every model
        /// is created.
        /// </summary>
        bool isStart =false;
        /// <summary>
        /// 云识别
        /// </summary>
        IEnumerator CheckApp(bool reload)
        {

            // A retry from the error dialog waits three seconds before posting again.
            if (reload) yield return new WaitForSeconds(3);
            WWWForm form = new WWWForm();
            form.AddField("appKey", appKey);
            form.AddField("secret", secret);

            WWW www = new WWW(urltoken, form);

            //等待下载结束
            yield return www;

            // A network failure blocks cloud recognition and opens the OnGUI dialog, whose OK
            // button runs this coroutine again.
            if (!string.IsNullOrEmpty(www.error))
            {
                cloudBlocked = true;
                Debug.Log("Net is wrong!!!");
                showGUIErrorDialogContent = "Network error, please check again....";
                showrect = true;
            }
            else
            {
                if (www.isDone)
                {   //加载完毕后的文本显示
                    TokenRet obj = new TokenRet();

                    JsonUtility.FromJsonOverwrite(www.text, obj);
                    Debug.Log(www);
                    // Any errorCode other than "0" is reported as a bad app key or secret.
                    if (obj.errorCode != "0")
                    {
                       
                    cloudBlocked = true;
                    showGUIErrorDialogContent = "AppKey and secert is error,please check again...";
                    showrect = true;
                    }
                    else
                    {
                    // If result holds several entries, the last entry's token is kept.
                    foreach (TokenInfo info in obj.result)
                    {
                        token = info.token;
                    }
                    isRun =  true;
                    Debug.Log("token received");
                    isStart = true;
                    cloudBlocked = false;
                    }


                }
            }
        }
        /// <summary>
        /// 检测本地所有 需要识别的Marker
        /// </summary>
        void StartCheckUpdateMarker()
        {
        string path ="";
            // Only Windows, macOS, iPhone and Android are mapped. The mobile platforms use the
            // cache folder and the desktop ones streamingAssets, matching the folders made in
            // Start.
            if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsWebPlayer) {
                path = Path.Combine(Application.streamingAssetsPath, markerDir);
            }

            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXWebPlayer)
            {
                path = Path.Combine(Application.streamingAssetsPath, markerDir);
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                path = Path.Combine(Application.temporaryCachePath, markerDir);
            }

            if (Application.platform == RuntimePlatform.Android)
            {
                path = Path.Combine(Application.temporaryCachePath, markerDir);
            }
        _markerFolderInfo = new DirectoryInfo(path);
            // Missing preset folders are created so each preset id is included in the scan below
            // and checked against the server.
            foreach(string presetId in presetMarkIds)
            {
                DirectoryInfo checkDirec = new DirectoryInfo(Path.Combine(path, presetId));
                if(!checkDirec.Exists)
                {
                    _markerFolderInfo.CreateSubdirectory(presetId);
                }
            }
            // Each subfolder name is taken as a marker id and gets its own sync coroutine.
            DirectoryInfo[] dirs = _markerFolderInfo.GetDirectories();
            foreach (DirectoryInfo di in dirs)
            {
                Debug.Log(di.Name);
                string datName = "";
                string id = di.Name;
                string dirpath = di.FullName;
                DirectoryInfo directoryInfo = new DirectoryInfo(dirpath);
                FileInfo[] fileInfos = directoryInfo.GetFiles();
                if (directoryInfo.Exists)
                {
                    // If several .dat files exist, the last one listed sets datName. A folder with
                    // no files is not entered into listMarkState here, though its sync coroutine
                    // still starts.
                    foreach (FileInfo finfo in fileInfos)
                    {
                        string infoname = finfo.Name;
                        // The .dat name without extension is what AddMarker needs, e.g. "book.dat"
                        // gives "book".
                        if(infoname.Substring(infoname .Length - 4, 4) == ".dat") {
                            datName = infoname.Substring(0, infoname.Length - 4);
                        }

                        if(listMarkState.ContainsKey(id))
                            listMarkState[id] = false;
                        else
                            listMarkState.Add(id, false);

                        Debug.Log (id+ dirpath );
                    }
                
                }
                // One coroutine per folder; they run concurrently, and each may restart AR or add
                // a marker on its own.
                StartCoroutine(CheckUpdateMarker(id, dirpath,datName));
            }
        }

        /// <summary>
        /// 检测是否远程有更新
        /// </summary>
        IEnumerator CheckUpdateMarker(string id, string dir,string localDatName)
        {
            // Starts as the local .dat name and is replaced if a .dat file is downloaded.
            string datName=localDatName;
            // Stays true when the checksum request itself fails, so the marker is then loaded from
            // whatever is on disk.
            bool loaded = true;

            WWWForm md5form = new WWWForm();
	        md5form.AddField("token", token);
            md5form.AddField("MarkerId", id);
	
	        WWW md5www = new WWW(urlRequestMd5 ,md5form);

            //等待下载结束
            yield return md5www;
            Debug.Log("+++++++++++++++++" + md5www.text);
		    if (md5www.error == null) {
                //加载完毕后的文本显示
                Md5Ret md5ret = new Md5Ret(); 
                JsonUtility.FromJsonOverwrite(md5www.text, md5ret);  
                string needdl = "";
            
                // Success with id "-1" adds the local marker at once, then stops and starts the AR
                // controller. Because "-1" differs from the folder id, the next check clears
                // loaded, so this path ends with cloudBlocked set and the id not marked ready.
                if(md5ret.errorCode =="0" &&md5ret.id=="-1")
	            {
                    AddMarker(dir, localDatName, id,"");
                    TusdwControl.GetComponent <DWARController>().StopAR();
                    
                    TusdwControl.GetComponent <DWARController>().StartAR();
                    Debug.Log (isRun+"555555555555555555555555555555555555555555"+isCheck);
                }
                // A -2 code or a reply for another id marks the sync as failed.
                if (md5ret.errorCode == "-2" || md5ret.id != id)
                {
                    loaded = false;
                }
                else
                {
                    // Each server entry names a file in this folder. Its local MD5 is compared
                    // case-insensitively, and mismatching names are appended to needdl with no
                    // separator, e.g. "a.dat" and "a.fset" become "a.data.fset".
                    foreach (Md5Info md5info in md5ret.result)
                    {
                    //生成MD5
                        string resultUpper = FileMD5Helper.GenerateFileMD5Upper(Path.Combine(dir, md5info.name));
                    //比较MD5
                        if (String.Compare(resultUpper.ToUpper(), md5info.md5.ToUpper()) == 0)
                            continue;
                        needdl+=md5info.name;
                    }
                    // If nothing differs, loaded stays true and the local files are used
                    // unchanged.
                    if (needdl != "")
                    {
                        WWWForm form = new WWWForm();
	                    form.AddField("token", token);
                        form.AddField("MarkerId", id);
                        Debug.Log(needdl);
                        //替换掉不一样的地方
                    
                        form.AddField("FileNames", needdl);
                        WWW www = new WWW(urlRequestFile, form);

                        //等待下载结束
                        yield return www;
                        Debug.Log(www.text);
                        if (www.error == null) {
		                    //加载完毕后的文本显示
                            UrlRet ret = new UrlRet(); 
                            JsonUtility.FromJsonOverwrite(www.text, ret);
                            // From here the marker counts as loaded only if a file download
                            // succeeds; one success is enough even if others fail. If this request
                            // itself errors, loaded keeps its earlier true.
                            loaded = false;
                            if (ret.errorCode == "0" && ret.id == id)
                            {
                                foreach (UrlInfo info in ret.result)
                                {
                                    // A server-supplied file name must be a single plain path
                                    // segment before it is joined to the marker folder.
                                    if (!IsPlainName(info.filename))
                                    {
                                        Debug.Log(info.filename + "download failed!");
                                        continue;
                                    }
                                    var download = new WWW(info.path);
                                    yield return download;
                                    if (string.IsNullOrEmpty(download.error) && download.isDone)
                                    {
                                        File.WriteAllBytes(Path.Combine(dir, info.filename), download.bytes);
                                        Debug.Log(info.filename);
                                        if (   info.filename.Substring(info.filename .Length - 4, 4) == ".dat") {
                                            datName = info.filename.Substring(0, info.filename.Length - 4);
                                        }
                            	        Debug.Log(info.filename + "downlo ad ok!");
                                        loaded = true;
                                    }
                                    else
                                    {
                                        Debug.Log(info.filename + "download failed!");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Success marks the id ready and adds the marker. Failure blocks cloud uploads until
            // CheckApp succeeds again.
            if (loaded)
            {
                listMarkState[id] = true;
                Debug.Log("gggggggggggggggggggggggggggggggggggggggggggg");
                AddMarker(dir,datName, id,"");
            }
            else
            {
                cloudBlocked = true;
            }

            Debug.Log("end CheckUpdateMarker:" + id +"   "+DateTime.Now);



        }

        


        /// <summary>
        /// 资源加载检测
        /// </summary>
        IEnumerator CheckMarkerAndUpLoad()
        {
            // Hook order in one upload: beginCloudRecognition, recognitionedNoDownload once the
            // target folder exists, downloadNoLoading before the marker is added, then loadEnd and
            // onFirstFoundMarker from CreateModel.
            beginCloudRecognition();
            string cdatname = "";
            bool cloudError = false;

            // The two branches are chosen by _useColor32. This one names the form part test.jpg
            // with an image MIME type; the Color32 branch sends no file name, stores resultinfo in
            // jsonBackInfo and passes it to AddMarker.
            if (!TusdwControl.GetComponent<DWARController>()._useColor32) {
                savePicture();
                byte[] bytes =uploadTexture.EncodeToJPG();//读出图片数据        
                // Stops Update from starting a second upload while this one is in flight; it is
                // cleared at the end only if no error occurred.
                cloudBlocked = true;
                WWWForm form = new WWWForm();
                form.AddField("token", token);  
                form.AddBinaryData("color", bytes, "test.jpg", "image/jpg");
                WWW www = new WWW(urladd, form);
                yield return www;
                Debug.Log(555);
                // The request error is only logged; the reply is still parsed, and its errorCode
                // decides the outcome.
                if (www.error != null)
                {
                    Debug.Log("!!!!!!!!");
                }
                addRet obj = new addRet();

                JsonUtility.FromJsonOverwrite(www.text, obj);
                //保存返回信息
                Debug.Log(www.text);
                // A returned id other than "-1" becomes a folder name, so it must be a plain name.
                if (obj.errorCode != "0" || (obj.id != "-1" && !IsPlainName(obj.id)))
                {
                    cloudError = true;
                }
                else if (obj.id != "-1" && cloudMarkerId != obj.id)
                {
                    // An id equal to cloudMarkerId is the marker already loaded from an earlier
                    // upload and is skipped. On platforms not listed below, dpath keeps its
                    // previous value.
                    if (Application.platform == RuntimePlatform.Android)
                    {
                        dpath = Application.temporaryCachePath + "/NFTMarkers/" + obj.id;
                    }
                    if (Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        dpath = Application.temporaryCachePath + "/NFTMarkers/" + obj.id;
                    }
                    if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsWebPlayer)
                    {
                        dpath = Application.streamingAssetsPath + "/NFTMarkers/" + obj.id;
                    }
                    if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXWebPlayer)
                    {
                        dpath = Application.streamingAssetsPath + "/NFTMarkers/" + obj.id;
                    }
                    deletepath = dpath;
                    CreateFolder(dpath, "");
                    recognitionedNoDownload();

                    //回传json信息
                    foreach (addInfo info in obj.result)
                    {
                        if (!IsPlainName(info.name))
                        {
                            Debug.Log(info.name + "download failed!");
                            continue;
                        }
                        // Files are fetched one after another, each yielding until its download
                        // ends.
                        var download = new WWW(info.dat_path);
                        yield return download;
                        if (string.IsNullOrEmpty(download.error) && download.isDone)
                        {
                            File.WriteAllBytes(Path.Combine(dpath, info.name), download.bytes);
                            if (  info.name.Substring(info.name .Length - 4, 4) == ".dat") {
                                 cdatname = info.name.Substring(0, info.name.Length - 4);
                            }
                            Debug.Log(info.name + "downlo ad ok!");
                        }
                        else
                        {
                            Debug.Log(info.name + "download failed!");
                        }
                    }
                    if (obj.id != "-1")
                    {

                        // A marker with this tag already on the scene object is not added again,
                        // though its files were fetched above.
                        if (!IsMarkExist(obj.id))
                        {
                            downloadNoLoading();
                            AddMarker(dpath, cdatname, obj.id, "");
                            cloudMarkerId = obj.id;
                            yield return new WaitForSeconds(restTime);
                        }

                    }

                }
            }
            // Checked after the first branch, so an error there skips this one.
            if (!cloudError && TusdwControl.GetComponent<DWARController>()._useColor32)
            {
                savePicture();
                byte[] bytes = uploadTexture.EncodeToJPG(); //读出图片数据        
                cloudBlocked = true;
                WWWForm form = new WWWForm();
                form.AddField("token", token);
                form.AddBinaryData("color", bytes, null, "multipart/form-data");
                WWW www = new WWW(urladd, form);
                yield return www;

                //加载完成显示returntext
                if (www.error != null)
                {
                    Debug.Log(www.error);
                    Debug.Log("!!!!!!!!");
                }
                Debug.Log(www.text);
                addRet obj = new addRet();

                JsonUtility.FromJsonOverwrite(www.text, obj);

                
                //保存返回信息
                jsonBackInfo = obj.resultinfo;
                // Same acceptance rule as the first branch: a failed code, or an id that is
                // neither "-1" nor a plain name, counts as an error.
                if (obj.errorCode != "0" || (obj.id != "-1" && !IsPlainName(obj.id)))
                {
                    Debug.Log(obj.errorCode);
                    Debug.Log("error");
                    cloudError = true;
                }
                else if (obj.id != "-1" && cloudMarkerId != obj.id)
                {
                    if (Application.platform == RuntimePlatform.Android)
                    {
                        dpath = Application.temporaryCachePath + "/NFTMarkers/" + obj.id;
                    }
                    if (Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        dpath = Application.temporaryCachePath + "/NFTMarkers/" + obj.id;
                    }
                    if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsWebPlayer)
                    {
                        dpath = Application.streamingAssetsPath + "/NFTMarkers/" + obj.id;
                    }
                    if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXWebPlayer)
                    {
                        dpath = Application.streamingAssetsPath + "/NFTMarkers/" + obj.id;
                    }
                    deletepath = dpath;
                    CreateFolder(dpath, "");
                    recognitionedNoDownload();

                    foreach (addInfo info in obj.result)
                    {
                        if (!IsPlainName(info.name))
                        {
                            Debug.Log(info.name + "download failed!");
                            continue;
                        }
                        var download = new WWW(info.dat_path);
                        yield return download;
                        if (string.IsNullOrEmpty(download.error) && download.isDone)
                        {
                            File.WriteAllBytes(Path.Combine(dpath, info.name), download.bytes);
                            if (  info.name.Substring(info.name .Length - 4, 4) == ".dat") {
                                 cdatname = info.name.Substring(0, info.name.Length - 4);
                            }
                            
                            	Debug.Log(info.name + "downlo ad ok!");
                        }
                        else
                        {
                            Debug.Log(info.name + "download failed!");
                        }
                    }
                    if (obj.id != "-1")
                    {
                        if (!IsMarkExist(obj.id))
                        {
                            downloadNoLoading();
                            AddMarker(dpath, cdatname, obj.id, obj.resultinfo);
                            cloudMarkerId = obj.id;
                            yield return new WaitForSeconds(restTime);
                        }
                    }

                }
            }
        
            
            // An error leaves cloudBlocked true, and Update then starts no further uploads until
            // CheckApp clears it.
            cloudBlocked = cloudError;
            yield return new WaitForSeconds(restTime);
            //上传图片和加载数据
        }
        /// <summary>
        /// 截屏
        /// </summary>
        public void savePicture(){
            // Previous capture textures are destroyed before new ones are made.
            if (frameTexture != null) Destroy(frameTexture);
            // Frame size follows the controller's first video stream; its Color32 buffer must hold
            // width times height pixels for SetPixels32.
            frameTexture = new Texture2D(TusdwControl.GetComponent<DWARController>()._videoWidth0, TusdwControl.GetComponent<DWARController>()._videoHeight0, TextureFormat.RGBA32, false);
            frameTexture.anisoLevel = 9;
            frameTexture.wrapMode = TextureWrapMode.Repeat;
            frameTexture.filterMode = FilterMode.Trilinear;
            // With no camera pixels yet, the method returns before uploadTexture is rebuilt,
            // leaving the previous capture in place.
            if (TusdwControl.GetComponent<DWARController>()._videoColor32Array0.Length == 0) return;
            frameTexture.SetPixels32(TusdwControl.GetComponent<DWARController>()._videoColor32Array0);
            frameTexture.Apply();
		    // Downscaled to 320x240 before upload, whatever the camera's aspect ratio.
		    Texture2D  scaledTexture = ScaleTexture(frameTexture,320, 240);
		    int width = scaledTexture.width;
		    int height = scaledTexture.height;
		    if (uploadTexture != null) Destroy(uploadTexture);
		    uploadTexture = new Texture2D(width, height);
		
		    // Rows are copied in reverse order, which flips the image vertically: with height 240,
		    // row 0 receives source row 239.
		    for (int y = 0; y < height; y++) {
			    uploadTexture.SetPixels (0, y, width, 1, scaledTexture.GetPixels (0, height - y - 1, width, 1));
		    }
		
		    uploadTexture.Apply ();
		    // The scaled texture is only an intermediate and is freed once its rows are copied.
		    Destroy(scaledTexture);
        }

        /// <summary>
        /// Bilinear resample: each target pixel samples the source at normalized coordinates
        /// x/width and y/height, so on a 320-wide target x = 160 samples u = 0.5. The result keeps
        /// the source format and has no mipmaps.
        /// </summary>
        Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
	    {
            Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, false);
            for (int y = 0; y < result.height; ++y)
            {
                for (int x = 0; x < result.width; ++x)
                {
                    Color newColor = source.GetPixelBilinear((float)x / result.width, (float)y / result.height);
                    result.SetPixel(x, y, newColor);
                }
            }
            result.Apply();
            return result;

        }
        /// <summary>
        /// 创建文件夹
        /// </summary>
        public static string CreateFolder(string path, string FolderName)
        {
            // No separator is added, so FolderName must start with a slash or be empty; e.g. "/a"
            // and "/NFTMarkers" give "/a/NFTMarkers". Existing folders are left as they are.
            string filePath = path + FolderName;
            if (!Directory.Exists(filePath))
            {
                //创建pic文件夹
                Directory.CreateDirectory(filePath);
            }
            return filePath;
        }

        /// <summary>
        /// Accepts only a single non-empty path segment. It rejects "." and "..", any character
        /// invalid in file names, and both slash kinds, so a server-supplied name stays one segment
        /// inside the folder it is combined with.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
                return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOf('/') < 0 && name.IndexOf('\\') < 0;
        }
        /// <summary>
        ///判断marker是否被添加
        /// </summary>
        public bool IsMarkExist(string id)
        {
            // Refreshes the origin's marker list first so recently added markers are seen;
            // matching is by Tag, which AddMarker sets to the marker id.
            Sceneroot.GetComponent <DWAROrigin>().FindMarkers();
            DWARMarker[] markList = Sceneroot.GetComponents<DWARMarker>();
            Debug.Log("marker number:" + markList.Length);
            foreach (DWARMarker mk in markList)
            {
                if (mk.Tag == id)
                {
                    return true;
                }
            }
            Debug.Log("marker id :" + id);
            return false;
        }
        /// <summary>
        ///删除模型
        /// </summary>
        private void deleteModel(string id,int uid)
        {
            // Model pivots are named "MarkerScene" plus the id in CreateModel.
            GameObject o = GameObject.Find("MarkerScene"+id);
            GameObject.Destroy(o);
        }
        
        /// <summary>
        /// 移除现有的Marker和模型
        /// </summary>
        private void ResMarker()
        {
            // Acts only when two or more DWARMarker components exist. Destroy on a component takes
            // effect at the end of the frame, so the GetComponent calls after it still return the
            // same marker, and its Tag selects the model to remove.
            if (Sceneroot.GetComponents<DWARMarker>().Length>1)
            {
                Destroy(Sceneroot.GetComponent<DWARMarker>());
                deleteModel(Sceneroot.GetComponent<DWARMarker>().Tag, Sceneroot.GetComponent<DWARMarker>().UID);
            }
        }

        /// <summary>
        /// 创建Marker
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="datname">DAT名字</param>
        /// <param name="id">id</param>
        /// <param name="json">json信息</param>
        public void AddMarker(string path,string datname,string id,string json)
        {
            // Once two markers exist, each new marker replaces the first component and its model.
            ResMarker();
            DWARMarker marker = Sceneroot.AddComponent<DWARMarker>();

            marker.Tag = id;
            marker.MarkerType = MarkerType.NFT;
            marker.NFTDataName = datname;

            // Low-pass filtering (for smoothing) is on by default, but you can explicitly set the default filter values
            marker.Filtered = true;
            marker.FilterSampleRate = 60;
            marker.FilterCutoffFreq = 45.0f;
            // Example: path ".../NFTMarkers/42" and datname "book" give
            // ".../NFTMarkers/42/book.dat"; an empty datname gives a file named just ".dat".
            path = path + "/" + datname + ".dat";

            marker.Load2(path, datname, id);
            CreateModel(datname, id, marker,json);
            // Refreshes the origin so Update and IsMarkExist see the new marker.
            Sceneroot.GetComponent<DWAROrigin>().FindMarkers();
        }
        public void CreateModel(string markerName, string id,DWARMarker mark,string json)
        {
            Debug.Log(markerName + id + mark);
            // Create an empty pivot object
            GameObject pivot = new GameObject("MarkerScene" + id);
            pivot.transform.parent = Sceneroot.transform;
            pivot.layer = Sceneroot.layer;

            // Add the DWARTrackedObject and your own script
            DWARTrackedObject trackedObject = pivot.AddComponent<DWARTrackedObject>();

            
            // The component type is resolved from its name at runtime.
            pivot.AddComponent(Type.GetType("DWController"));

            // Assign the marker's Tag value to DWARTrackedObject's MarkerTag property
            trackedObject.MarkerTag = id;

            // Create an empty child object for the model controller to manipulate.
            GameObject root = new GameObject();
            // root sits under the pivot and is placed at half the marker's NFT width and height,
            // e.g. 200 by 100 gives (100, 50, 0).
            root.transform.parent = pivot.transform;
            root.layer = pivot.layer;
            // Move the root object up so the pivot is at the corner of the marker.
            root.transform.position = new Vector3(mark.NFTWidth * 0.5f, mark.NFTHeight * 0.5f, 0);
            // For correct lighting, stand the root object up so it is aligned with a
            // marker hanging on a wall
            root.transform.rotation = Quaternion.Euler(0, 0, 0);
            root.name = "root";
            // loadEnd runs before onFirstFoundMarker. That hook receives root to attach content,
            // plus the json from the upload, which is empty for markers from the local sync.
            loadEnd();
            
            onFirstFoundMarker(mark, id, root,json);
            // Re-enables cloud uploads in Update.
            isStart = true;
		                    
            
		
        }

        /// <summary>
        /// Clears the same marker folders as Start, so downloaded markers do not persist between
        /// runs.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                DeleteDirectory(Application.temporaryCachePath + "/NFTMarkers");
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                DeleteDirectory(Path.Combine(Application.temporaryCachePath, markerDir));
            }
            else
            {
                DeleteDirectory(Application.streamingAssetsPath + "/NFTMarkers");
            }
        }
        //清空目录方法
        //path目录路径
        void DeleteDirectory(string path)
        {
            // Subfolders are removed first, then the folder itself recursively; a missing folder
            // is ignored.
            DirectoryInfo dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                DirectoryInfo[] dirs = dir.GetDirectories();
                foreach (DirectoryInfo d in dirs)
                {
                    d.Delete(true);
                }
                dir.Delete(true);
            }
        }

        /// <summary>
        /// Empty hooks for subclasses; the base class does nothing at these points.
        /// </summary>
        public virtual void onFirstFoundMarker(DWARMarker mark, string id, GameObject obj, string json)
        {
        }

        /// <summary>
        /// Called from Update once per found or lost transition, after which the marker's flag is
        /// cleared.
        /// </summary>
        public virtual void onFoundMarker(string id)
        {
        }

        public virtual void onLostMarker(string id)
        {
        }

        public virtual void beginCloudRecognition()
        {
        }
        public virtual void recognitionedNoDownload()
        {
        }
        public virtual void downloadNoLoading()
        {
        }

        public virtual void loadEnd()
        {
        }
        /// <summary>
        /// Seconds since the last visibility check; Update checks about every two seconds.
        /// </summary>
        float cloudCheckTime = 0;
        bool allInVisable = true;
        private bool isCheck = false;
        private void Update()
        {
            // The sync runs once per session: isCheck stays true even if a later CheckApp retry
            // succeeds.
            if (isRun && !isCheck)
            {
                isCheck = true;
                StartCheckUpdateMarker();
            }

            // Each flag is reset after its callback so a found or lost event is reported only
            // once.
            Sceneroot.GetComponent<DWAROrigin>().FindMarkers();
            foreach (DWARMarker mk in Sceneroot.GetComponents<DWARMarker>())
            {
                if (mk.isNowFound)
                {
                    onFoundMarker(mk.Tag);
                    mk.isNowFound = false;
                }
                if (mk.isNowLost)
                {
                    onLostMarker(mk.Tag);
                    mk.isNowLost = false;
                }
            }

            // Every two seconds, cloud recognition starts only when no marker is visible, nothing
            // is blocking, the controller's video scene is configured and isStart is set.
            if (cloudCheckTime >= 2)
            {
                allInVisable = true;
                Sceneroot.GetComponent<DWAROrigin>().FindMarkers();
                foreach (DWARMarker mk in Sceneroot.GetComponents<DWARMarker>())
                {
                    if (mk.visible)
                    {
                        allInVisable = false;
                        break;
                    }
                }
                // The timer is reset before deltaTime is added, so the next check comes about two
                // seconds later.
                cloudCheckTime = 0;
                if (allInVisable && !cloudBlocked && TusdwControl.GetComponent<DWARController>()._sceneConfiguredForVideo)
                {
                    if (isStart)
                    {
                        Debug.Log("云识别开始！");
                        StartCoroutine(CheckMarkerAndUpLoad());
                    }
                }
            }
            cloudCheckTime += Time.deltaTime;
        }
        #region UI
        /// <summary>
        /// Dialog size is fixed at 320 by 240 and its position is recentred on every OnGUI pass.
        /// </summary>
        private Rect showGUIErrorDialogWinRect = new Rect(0, 0, 320, 240);
        bool showrect = false;
        private string showGUIErrorDialogContent="";

        private void DrawErrorDialog(int winID)
        {
            GUILayout.BeginVertical();
            GUILayout.Label(showGUIErrorDialogContent);
            GUILayout.FlexibleSpace();
            // OK retries the token request after three seconds and hides the dialog.
            if (GUILayout.Button("OK"))
            {
                Debug.Log("reload");
                StartCoroutine(CheckApp(true));
                showrect = false;
            }
            GUILayout.EndVertical();
        }

        //弹出窗口回调方法
        private void OnGUI()
        {
            if (showrect)
            {
                // The window is laid out, its position is centred on screen, and it is drawn again
                // with the same id.
                showGUIErrorDialogWinRect = GUILayout.Window(0, showGUIErrorDialogWinRect, DrawErrorDialog, "Error");
                showGUIErrorDialogWinRect.x = (Screen.width - showGUIErrorDialogWinRect.width) * 0.5f;
                showGUIErrorDialogWinRect.y =(Screen.height - showGUIErrorDialogWinRect.height) * 0.5f; 
                GUILayout.Window(0, showGUIErrorDialogWinRect, DrawErrorDialog, "Error");
            }
        }
        #endregion
        /// <summary>
        /// Id of the last cloud marker added; when an upload recognises the same id again, the
        /// download is skipped.
        /// </summary>
        string cloudMarkerId = "";
    }
}
