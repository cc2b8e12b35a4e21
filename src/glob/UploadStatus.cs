/*
 * State of a chunked upload. The upload server reports 1 for a finished file (Uploader.cs
 * CreateTask and CheckUploadStatus read the number as this enum), 0 while parts are still missing.
 */
namespace dalroren.glob
{
    public enum UploadStatus
    {
        UPLOADING = 0,
        FINISHED = 1,
        FAILED = 2,
    }
}
