/*
 * Workflow step that compares one named attribute between the first pre image and the first post
 * image of the triggering event, and outputs true when the values differ. The result starts as
 * true. It is cleared only when both images exist and either both lack the attribute or the
 * type-specific comparison finds the values equal.
 */
using System;
using System.Linq;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace CydaRix.Dynamics.MimeTro.Activities
{
    /// <summary>
    /// Workflow step that reports whether an attribute differs between the record's pre and post
    /// images.
    /// </summary>
    public class FieldChangeActivity : CodeActivity
    {
        [RequiredArgument]
        [Input("Attribute Name")]
        public InArgument<string> attributeName { get; set; }

        [Output("Has Changed")]
        public OutArgument<bool> hasChanged { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            IWorkflowContext workflowContext = executionContext.GetExtension<IWorkflowContext>();
            string attrName = attributeName.Get(executionContext);
            // Because the default is true, missing images or an attribute present in only one
            // image count as a change.
            bool hasChangedValue = true;
            if (workflowContext.PreEntityImages.Count > 0 && workflowContext.PostEntityImages.Count > 0) 
            {
                // The first image of each kind is taken whatever its registered name, so image
                // names do not matter here.
                var preImage = workflowContext.PreEntityImages.First().Value;
                var postImage = workflowContext.PostEntityImages.First().Value;

                if (preImage.Contains(attrName) && postImage.Contains(attrName))
                {
                    var preAttr = preImage[attrName];
                    var postAttr = postImage[attrName];

                    // The pre value's type picks the comparison. References and money compare only
                    // their Id or Value, so a reference to the same Id under another logical name
                    // counts as unchanged. For example, OptionSetValue 2 before and 2 after gives
                    // false.
                    if (preAttr is EntityReference) hasChangedValue = ((EntityReference)preAttr).Id != ((EntityReference)postAttr).Id;
                    else if (preAttr is Guid) hasChangedValue = (Guid)preAttr != (Guid)postAttr;
                    else if (preAttr is OptionSetValue) hasChangedValue = ((OptionSetValue)preAttr).Value != ((OptionSetValue)postAttr).Value;
                    else if (preAttr is String) hasChangedValue = (String)preAttr != (String)postAttr;
                    else if (preAttr is Int32) hasChangedValue = (Int32)preAttr != (Int32)postAttr;
                    else if (preAttr is Decimal) hasChangedValue = (Decimal)preAttr != (Decimal)postAttr;
                    else if (preAttr is Single) hasChangedValue = (Single)preAttr != (Single)postAttr;
                    else if (preAttr is Money) hasChangedValue = ((Money)preAttr).Value != ((Money)postAttr).Value;
                    else hasChangedValue = !Equals(preAttr, postAttr);

                }
                else if (!preImage.Contains(attrName) && !postImage.Contains(attrName))
                {
                    //no change
                    hasChangedValue = false;
                }
            }
            hasChanged.Set(executionContext, hasChangedValue);
        }
    }
}
