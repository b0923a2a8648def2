/*
 * Contract kinds, one-off or recurring, with Czech display text given through Description
 * attributes.
 */
using System.ComponentModel;

namespace Elvavex.ProjectsLib.Models
{
    public enum ContractType { 
        [Description("Jednorázová")]
        Single = 0, 
        [Description("Pravidelná")]
        Recurring = 10 };
}
