/*
 * Translates an operation code into a Russian label. It covers receipt steps (start, sale, sale
 * refusal, discount, markup, payment, completion, cancellation), service cash in and out,
 * comments, information and refusal of the last operation, plus 32 for a personalization packet
 * and 48 for a Z-report packet. SalesOrReturn calls it on a record's first byte.
 */
using System;

namespace BELDALIA.Helpers
{
    class TypeOperations
    {
        public string TypeOfOperation(Byte type)
        {
            string _type = String.Empty;
            switch (type)
            {
                case 0:
                    _type = "Начало чека";
                    break;
                case 1:
                    _type = "Продажа";
                    break;
                case 2:
                    _type = "Отказ от продажи";
                    break;
                case 3:
                    _type = "Скидка";
                    break;
                case 4:
                    _type = "Надбавка";
                    break;
                case 5:
                    _type = "Оплата";
                    break;
                case 6:
                    _type = "Служебный внос";
                    break;
                case 7:
                    _type = "Служебная выдача";
                    break;
                case 8:
                    _type = "Комментарий";
                    break;
                case 9:
                    _type = "Информация";
                    break;
                case 10:
                    _type = "Отказ от последней операции";
                    break;
                // Codes 11, 12, 13 and 49 return a single space. This differs from the empty
                // string returned for codes with no case, such as 16 to 31 or 50.
                case 11:
                    _type = " ";
                    break;
                case 12:
                    _type = " ";
                    break;
                case 13:
                    _type = " ";
                    break;
                case 14:
                    _type = "Отмена чека";
                    break;
                case 15:
                    _type = "Завершение чека";
                    break;
                case 32:
                    _type = "Персонализация (пакет персонализации)";
                    break;
                case 48:
                    _type = "Z-отчет (пакет Z-отчета)";
                    break;
                case 49:
                    _type = " ";
                    break;
            }
            return _type;
        }
    }
}
