/*
 * Plain data holders for uploads: UploadFileInfo describes one local file, and UploadInfo holds an
 * upload's identifiers, host, status and a list of UploadPart pieces. Each piece has a position,
 * size, hash and uploaded flag; none of these types has behavior of its own.
 */
using System;
using System.Collections.Generic;

namespace dalroren.glob
{
    public class UploadFileInfo { 
        public string filepath;
        public string filename;
        public string hash;
        public string ext;
        public long filesize;
    }

    public class UploadInfo {
        public string uploadId;
        public string uploadHost;
        public string x_bss_bucket;
        public string x_bss_filename;
        public string x_bss_hash;
        public string Etag;
        public List<UploadPart> parts;
        public UploadStatus upload_status;
    }

    public class UploadPart {
        public Boolean isUploaded;
        public int sn;
        public int size;
        public int offset;
        public string hash;
    }
}
