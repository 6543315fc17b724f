namespace TorveLix.Core.globalconstant
{
    public static class GlobalConstant
    {
    }
}
