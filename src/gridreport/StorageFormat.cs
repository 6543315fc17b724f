/*
 * Storage format choices numbered 1 to 3 in declaration order.
 */
namespace gridreport
{
    public enum StorageFormat
    {
        Text = 1,
        Binary,
        BinBase64
    }
}
