/*
 * Maps a receipt type code to a Russian label: 0 is a sale receipt, 1 a return receipt and 2 a
 * service receipt. Any other code returns an empty string.
 */
using System;

namespace BELDALIA.Helpers
{
    class TypeBon
    {
        public string TypeCheck(Byte type)
        {
            string _type = String.Empty;
            switch (type)
            {
                case 0:
                    _type = "Чек продаж";
                    break;
                case 1:
                    _type = "Чек возврата";
                    break;
                case 2:
                    _type = "Служебный чек";
                    break;
            }
            return _type;
        }
    }
}
