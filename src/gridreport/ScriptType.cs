/*
 * Script language choice: JScript is 1, VBScript is 2.
 */
namespace gridreport
{
    public enum ScriptType
    {
        JScript = 1,
        VBScript
    }
}
