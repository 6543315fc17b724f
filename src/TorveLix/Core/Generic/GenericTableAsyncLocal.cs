/*
 * Holds a table name per async flow. The first value assigned stays until Clear, and later
 * assignments are ignored while a name is set.
 */
using System.Threading;

namespace TorveLix.Core.Generic;

/// <summary>
/// 用于在异步执行上下文中跟踪当前操作的表名
/// 注意：仅在当前值为空时赋值生效，需调用 Clear 清除后才能重新赋值
/// </summary>
public static class GenericTableAsyncLocal
{
    private static readonly AsyncLocal<string> _currentTableName = new AsyncLocal<string>();
    public static string CurrentTableName
    {
        get => _currentTableName.Value;
        set
        {
            if (_currentTableName.Value is null)
            {
                _currentTableName.Value = value;
            }
        }
    }

    public static void Clear()
    {
        _currentTableName.Value = null;
    }
}
