/*
 * Property kinds stored by value: Text is 0, CheckBox 1.
 */
namespace MesoXPO.Models.Enums
{
    public enum MesoPropertyTypeEnum
    {
        Text,
        CheckBox
    }
}
