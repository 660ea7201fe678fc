using System.Collections.Generic;
using System.IO;
using UnityEditor;
using UnityEngine;


namespace WelteVia
{
    // File info data structure
    internal class FileInfoData
    {
        public string path;
        public string name;
        public string content;
        public long size;
        
        // For dropped directories, attached as one item (folder-as-file)
        public bool IsDirectory;
        /// <summary>
        /// The window adds this to the attached-file total when IsDirectory is set. Single-file
        /// drops store 1.
        /// </summary>
        public int FileCount;
        public List<(string relativePath, long size)> ConstituentFiles;
    }

    // Result of a file/folder drop handled by FileManager.HandleFileDrop
    internal class FileDropResult
    {
        public List<FileInfoData> AttachedFiles;
        public long CurrentTotalAttachedFileSize;
        public bool IsVerifyingFileCount;
        /// <summary>
        /// The window reads -1 as not yet verified, -2 as verification failed, and any other value
        /// as the count the model reported.
        /// </summary>
        public int VerifiedFileCount;
        public bool RepaintNeeded;
    }

 

 

}
