/*
 * Empty MVC controller base that other controllers can inherit from.
 */
using Microsoft.AspNetCore.Mvc;

namespace TorveLix.Core.Controllers.Basic
{
    public class VolController : Controller
    {
    }
}
