/*
 * Serializable data holders for a result with an error code, id, text info and entries carrying
 * name, token and path.
 */
using System;

using UnityEngine;

namespace SysaVo
{
    [Serializable]
    public class addInfo
    {
        public string name;
        public string token;
        public string dat_path;
    }

    [Serializable]
    public class addRet
    {
        /// <summary>
        /// Starts as "-1" until another value is assigned.
        /// </summary>
        public string errorCode = "-1";
        public string id;

        public string resultinfo;
        public addInfo[] result;
    }
}
