/*
 * Maps an information-type code to a label. 0 gives the Russian word for comment, 1 to 4 give
 * "BC1" to "BC4", and any other code gives an empty string.
 */
using System;

namespace BELDALIA.Helpers
{
    class TypeInformation
    {
        public string TypeInfo(Byte data)
        {
            string _type = String.Empty;
            switch (data)
            {
                case 0:
                    _type = "Комментарий";
                    break;
                case 1:
                    _type = "BC1";
                    break;
                case 2:
                    _type = "BC2";
                    break;
                case 3:
                    _type = "BC3";
                    break;
                case 4:
                    _type = "BC4";
                    break;
            }
            return _type;
        }
    }
}
