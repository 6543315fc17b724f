/*
 * Builds one option list per comma-separated dictionary code for the view. It uses the loaded
 * DictionaryListService entries and falls back to the database when those give nothing for a code.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.BaseProvider.DictionaryComponent
{
    /// <summary>
    /// 视图组件基类
    /// Dictionary - 类名不要企图更改，视图模板已固定调用规则
    /// 视图模板调用方式 > @Component.InvokeAsync("Dictionary", new { dropDownIds = "Role" })
    /// </summary>
    public class DictionaryViewComponent : ViewComponent
    {
        /// <summary>
        /// InvokeAsync - 虽然使用了async但是数据类型还是需要调用返回一个IViewComponentResult类型的对象
        /// </summary>
        /// <param name="dropDownIds">下拉框ID 多个ID 逗号隔开</param>
        /// <returns></returns>
        public async Task<IViewComponentResult> InvokeAsync(string dropDownIds)
        {
            // Edge commas are trimmed first, so ",Role," yields just "Role". An inner gap like
            // "Role,,Status" still produces an empty code.
            string[] dropDownIdsValue = dropDownIds.Trim(',').Split(',');//分割ids
            //多个下拉框收集容器
            List<List<DictionaryList>> dictionaries = new List<List<DictionaryList>>();

            var context = HttpContext.RequestServices.GetRequiredService<DbContext>();
            foreach (var item in dropDownIdsValue)
            {
                //根据数据字典编号查询已加载的数据
                List<DictionaryList> dropDownList = DictionaryListService.DictionaryLists.Where(x => x.DicNo == item).OrderBy(x => x.OrderNo).Select(s => new DictionaryList { DicName = s.DicName, DicValue = s.DicValue, Remark = "" }).ToList();

                //查询数据库
                if (!dropDownList.Any())
                {
                    // This query runs only when the loaded entries have none for the code. It uses
                    // the same ordering and projection, with Remark blanked.
                    dropDownList=await context.Set<DictionaryList>().Where(x => x.DicNo == item).OrderBy(x=>x.OrderNo).Select(s=>new DictionaryList {  DicName=s.DicName,DicValue=s.DicValue,Remark=""}).ToListAsync();
                }
                
                // The list is added even when empty, so each list's position matches its code's
                // position.
                dictionaries.Add(dropDownList);
            }
            return View(dictionaries);
        }
    }
}
