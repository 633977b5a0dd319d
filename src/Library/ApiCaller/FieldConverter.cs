/*
 * Picks the concrete field class from a JSON object's numeric "type" before the base converter
 * fills it in. Text, list, dataset and button-like types map to their own classes, while hidden
 * and unknown values give a plain Field.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using Newtonsoft.Json.Linq;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class FieldConverter : JsonCreationConverter<Field>
    {
        /// <summary>
        /// Create field based on its type
        /// </summary>
        protected override Field Create(System.Type objectType, JObject jObject)
        {
            FieldTypes type = (FieldTypes)(int)jObject.Property("type");
            switch (type)
            {
                case FieldTypes.Text:
                    return new TextField();
                case FieldTypes.List:
                    return new ListField();
                // Check fields share the button class.
                case FieldTypes.Button:
                case FieldTypes.Check:
                    return new ButtonField();
                case FieldTypes.Dataset:
                    return new DataSetField();
                case FieldTypes.Hidden:
                default:
                    return new Field();
            }
        }
    }
}
