/*
 * Outcome codes for save, edit and delete responses, plus a key error.
 */
namespace TorveLix.Core.Enums
{
    public enum ResponseType
    {
        SaveSuccess,
        EidtSuccess,
        DelSuccess,
        KeyError
    }
}
