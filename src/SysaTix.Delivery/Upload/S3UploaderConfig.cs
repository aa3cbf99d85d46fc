/*
 * Settings for S3 upload and the disk spool; MaxSpoolBytes defaults to 10 GiB, which is
 * 10,737,418,240 bytes.
 */
namespace SysaTix.Delivery.Upload;

public sealed record S3UploaderConfig
{
    public string Bucket { get; init; } = "jalnezo-temp";
    public string Region { get; init; } = "us-east-1";
    public string AccessKey { get; init; } = "";
    public string SecretKey { get; init; } = "";
    // Whether the S3 uploader runs.
    public bool Enabled { get; init; } = true;
    public string SpoolDirectory { get; init; } = "";
    public long MaxSpoolBytes { get; init; } = 10L * 1024 * 1024 * 1024;
}
