/*
 * Fills configuration models from a device reply string and formats numbers as zero-padded fields.
 * SetValue uses reflection and only touches properties that carry MaxLengthAttribute, raising
 * change notification for each one it sets.
 */
using ObriRix.Entities;
using System;

namespace ObriRix.PipetteTool.HamiltonConsole.Models
{
    public class ConfigValueBase : NotifierBase
    {
        protected string PadLeft(uint num, int width)
        {
            return num.ToString().PadLeft(width, '0');
        }
        protected string PadLeft(int num, int width)
        {
            return num.ToString().PadLeft(width, '0');
        }

        public virtual bool SetValue(string args)
        {
            var properties = this.GetType().GetProperties();
            foreach (var prop in properties)
            {
                try
                {
                    var maxLengthAttribute = (System.ComponentModel.DataAnnotations.MaxLengthAttribute)Attribute.GetCustomAttribute(prop, typeof(System.ComponentModel.DataAnnotations.MaxLengthAttribute));
                    if (maxLengthAttribute == null)
                    {
                        continue;
                    }
                    var indexNum = args.IndexOf(prop.Name, StringComparison.CurrentCultureIgnoreCase);
                    if (indexNum > 0)
                    {
                        // The field is the property name plus MaxLength characters. For zh with
                        // MaxLength 5 in "...zh15200...", this gives "zh15200". Removing the name
                        // leaves "15200", and ChangeType converts that to the property type.
                        var subStr = args.Substring(indexNum, prop.Name.Length + maxLengthAttribute.Length);

                        var value = subStr.Replace(prop.Name.ToLower(), "");

                        var convertObj = Convert.ChangeType(value, prop.PropertyType);

                        prop.SetValue(this, convertObj);
                    }
                    else
                    {
                        prop.SetValue(this, 0);
                    }

                    OnPropertyChanged(prop.Name);

                }
                catch (Exception)
                {
                    // Any exception, such as Substring running past the end of args, returns false
                    // at once. Properties set before it keep their new values.
                    return false;
                }


            }
            return true;
        }
    }
}
