/*
 * Replaces dynamic approver rules on workflow steps with concrete approvers.
 * ResolveDynamicAuditSteps rewrites steps of type 4, 5, 7 and applicant into department, role or
 * user steps. It fills StepValue from FlowDb lookups for the current user and returns an error at
 * the first lookup that finds nothing. TryResolveFormFieldStepValue handles type 8, whose
 * StepValue is a JSON config naming a form field and a target type, and rewrites the step using
 * that field's submitted value. GetFormFieldStepValue normalises that value. Steps are changed in
 * place, not copied.
 */
using System.Collections.Generic;
using System.Linq;
using TorveLix.Core.Extensions;
using TorveLix.Core.Helpers;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Services;
using TorveLix.Core.Utilities;
using TorveLix.Core.WorkFlow;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.FormWorkFlow
{
    /// <summary>
    /// 流程步骤动态处理扩展方法
    /// </summary>
    public static class FormWorkFlowStepExtensions
    {
        /// <summary>
        /// 处理动态审批节点（用户、角色、部门规则）
        /// </summary>
        public static WebResponseContent ResolveDynamicAuditSteps(this List<Sys_FormWorkFlowApplyStep> steps, string flowName)
        {
            var content = new WebResponseContent(true);
            // The submitter is always the user of the current request context, not a value passed
            // in.
            int userId = UserContext.Current.UserId;

            // errMsg is set only on failing paths, which return at once, so every Remark
            // assignment below writes null.
            string errMsg = null;
            if (steps.Exists(x => x.StepType == 4))
            {
                // A null result stops the whole method; no type-4 step has been changed yet at
                // that point.
                string deptIds = FlowDb.GetParentDeptIds(userId);
                if (deptIds == null)
                {
                    errMsg = LanguageContainer.Translator("数据找不到提交人的上级部门,流程不能正常进行");
                    string log = $"流程【{flowName}】找不到提交人的上级部门,提交人ID:{userId}";
                    System.Console.WriteLine(log);
                    Logger.Error(log);
                    return content.Error(errMsg, false);
                }

                foreach (var item in steps)
                {
                    if (item.StepType == 4)
                    {
                        item.StepType = (int)StepType.department;
                        // All type-4 steps receive the same department id string, exactly as
                        // FlowDb returned it.
                        item.StepValue = deptIds;
                        item.Remark = errMsg;
                    }
                }
            }

            if (steps.Exists(x => x.StepType == 5))
            {
                // If this lookup fails, department rewrites made just above stay applied to the
                // list even though an error is returned.
                string roleIds = FlowDb.GetParentRoleIds(userId);
                if (roleIds == null)
                {
                    errMsg = LanguageContainer.Translator("数据找不到提交人的上级角色,流程不能正常进行");
                    string log = $"流程【{flowName}】找不到提交人的上级角色,提交人ID:{userId}";
                    System.Console.WriteLine(log);
                    Logger.Error(log);
                    return content.Error(errMsg, false);
                }

                foreach (var item in steps)
                {
                    if (item.StepType == 5)
                    {
                        item.StepType = (int)StepType.role;
                        item.StepValue = roleIds;
                        item.Remark = errMsg;
                    }
                }
            }

            if (steps.Exists(x => x.StepType == 7))
            {
                List<int> roleIds = FlowDb.GetUserDeptRoleIds(userId);
                // Only an empty list counts as failure here, unlike the null checks used for the
                // two lookups above.
                if (roleIds.Count == 0)
                {
                    errMsg = LanguageContainer.Translator("找不到提交人部门对应角色");
                    string log = $"流程【{flowName}】找不到提交人部门对应角色,提交人ID:{userId}";
                    System.Console.WriteLine(log);
                    Logger.Error(log);
                    return content.Error(errMsg, false);
                }

                foreach (var item in steps)
                {
                    if (item.StepType == 7)
                    {
                        item.StepType = (int)StepType.role;
                        // The last role id in the list is used, e.g. [3, 8, 12] gives "12".
                        item.StepValue = roleIds[^1].ToString();
                        item.Remark = errMsg;
                    }
                }
            }

            // Applicant steps need no lookup and cannot fail: they become user steps naming the
            // submitter, e.g. user 15 gives StepValue "15".
            if (steps.Exists(x => x.StepType == (int)StepType.applicant))
            {
                foreach (var item in steps)
                {
                    if (item.StepType == (int)StepType.applicant)
                    {
                        item.StepType = (int)StepType.user;
                        item.StepValue = userId.ToString();
                        item.Remark = errMsg;
                    }
                }
            }

            return content;
        }

        /// <summary>
        /// 处理表单关联字段（StepType=8）
        /// </summary>
        public static bool TryResolveFormFieldStepValue(this Sys_FormWorkFlowApplyStep step, Dictionary<string, string> formData, string flowName, out string errorMsg)
        {
            errorMsg = null;
            // Steps of any other type pass through untouched and count as success.
            if (step.StepType != 8)
                return true;

            if (string.IsNullOrWhiteSpace(step.StepValue))
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】未配置表单关联字段");
                return false;
            }

            Dictionary<string, object> cfg;
            try
            {
                // StepValue must be a JSON object holding a "field" name and a "type"; a parse
                // failure is reported as a format error.
                cfg = step.StepValue.DeserializeObject<Dictionary<string, object>>();
            }
            catch
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】表单关联字段配置格式错误");
                return false;
            }

            if (cfg == null || !cfg.TryGetValue("field", out var fieldObj) || fieldObj == null)
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】未配置关联字段");
                return false;
            }

            string fieldName = fieldObj.ToString();
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】未配置关联字段");
                return false;
            }

            if (!cfg.TryGetValue("type", out var typeObj) || typeObj == null)
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】未配置字段类型");
                return false;
            }

            int stepType = typeObj.GetInt();
            // Only user, role and department are accepted as target types.
            if (stepType != (int)StepType.user && stepType != (int)StepType.role && stepType != (int)StepType.department)
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】字段类型配置错误");
                return false;
            }

            string fieldValue;
            // An exact key match is tried first, then a case-insensitive scan; when nothing
            // matches, FirstOrDefault yields a default pair whose Value is null, which the empty
            // check below rejects.
            if (formData == null || !formData.TryGetValue(fieldName, out fieldValue))
            {
                fieldValue = formData?.FirstOrDefault(x => string.Equals(x.Key, fieldName, System.StringComparison.OrdinalIgnoreCase)).Value;
            }

            fieldValue = GetFormFieldStepValue(fieldValue);
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                errorMsg = LanguageContainer.Translator($"节点【{step.StepName}】关联字段【{fieldName}】值为空,流程不能正常进行");
                // The log includes the whole serialized form data to help trace which field was
                // missing.
                Logger.Error($"流程【{flowName}】节点【{step.StepName}】关联字段【{fieldName}】值为空,提交数据:{formData?.Serialize()}");
                return false;
            }

            // The step is changed only here, after every check has passed, so a failure leaves its
            // type-8 config intact.
            step.StepType = stepType;
            step.StepValue = fieldValue;
            return true;
        }

        /// <summary>
        /// Blank input gives null. A JSON string array is flattened to a comma list with blank
        /// entries dropped and each entry trimmed, e.g. [" 3 ", "", "7"] gives "3,7". Anything
        /// else, or an array that fails to parse, comes back trimmed, e.g. " 5 " gives "5".
        /// </summary>
        private static string GetFormFieldStepValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            value = value.Trim();
            if (value.StartsWith("[") && value.EndsWith("]"))
            {
                try
                {
                    var values = value.DeserializeObject<List<string>>();
                    if (values != null)
                    {
                        return string.Join(",", values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
                    }
                }
                catch
                {
                    // Not JSON array, fallback to original value
                }
            }

            return value;
        }
    }
}
