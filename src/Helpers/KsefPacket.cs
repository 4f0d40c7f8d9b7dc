/*
 * Holds the decoded records of one printer transaction and writes them as XML through
 * IXmlSerializable. WriteXml first writes the packet number. It then writes each single-record
 * slot in a fixed order, either as that record's serialized XML or as an empty element when the
 * slot is null. After the slots come all items of the sales, comment, discount and payment lists.
 * Every record goes through Serialize, which builds the XML with a fresh XmlSerializer, strips the
 * declaration and schema namespace attributes, and can rename the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Представляет выгружаемые данные КСЕФ-принтера
    /// </summary>
    public class KsefPacket : IXmlSerializable
    {
        private int _idPacket;
        private BeginCheck _beginCheck;
        private SalesOrReturn _return;
        private DiscountOrIncrease _increase;
        private AddExtractMoney _addMoney;
        private AddExtractMoney _extractMoney;
        private Comentary _information;
        private EndCheck _endCheck;
        private ReportZ _reportZ;
        private CancelCheck _cancelCheck;
        /// <summary>
        /// The lists start empty, so WriteXml can loop over them as soon as the packet is created.
        /// </summary>
        private List<SalesOrReturn> _sales = new List<SalesOrReturn>();
        private List<DiscountOrIncrease> _discounts = new List<DiscountOrIncrease>();
        private List<Payment> _payments = new List<Payment>();
        private List<Comentary> _comentaries = new List<Comentary>();

        public KsefPacket()
        {

        }

        /// <summary>
        /// Идентификатор транзакции
        /// </summary>
        public int IdPacket
        {
            get { return _idPacket; }
            set { _idPacket = value; }
        }

        /// <summary>
        /// Данные команды открытия смены или чека
        /// </summary>
        public BeginCheck BeginCheck
        {
            get { return _beginCheck; }
            set { _beginCheck = value; }
        }

        /// <summary>
        /// Данные команды продажи или коррекции
        /// </summary>
        public List<SalesOrReturn> Sales
        {
            get { return _sales; }
            // This setter appends to the existing list instead of replacing it, so assigning twice
            // accumulates items. Assigning null makes AddRange throw ArgumentNullException.
            set { _sales.AddRange(value); }
        }

        /// <summary>
        /// Данные команды возврата
        /// </summary>
        public SalesOrReturn Return
        {
            get { return _return; }
            set { _return = value; }
        }

        /// <summary>
        /// Данные команды скидки или наценки
        /// </summary>
        public List<DiscountOrIncrease> Discounts
        {
            get { return _discounts; }
            // Unlike Sales, this setter and those of Payments and Comentaries replace the list
            // object.
            set { _discounts = value; }
        }

        /// <summary>
        /// Данные команда наценки
        /// </summary>
        public DiscountOrIncrease Increase
        {
            get { return _increase; }
            set { _increase = value; }
        }

        /// <summary>
        /// Данные команды внесения денег
        /// </summary>
        public AddExtractMoney AddMoney
        {
            get { return _addMoney; }
            set { _addMoney = value; }
        }

        /// <summary>
        /// Данные команды выемки денег
        /// </summary>
        public AddExtractMoney ExtractMoney
        {
            get { return _extractMoney; }
            set { _extractMoney = value; }
        }

        /// <summary>
        /// Данные команды оплаты
        /// </summary>
        public List<Payment> Payments
        {
            get { return _payments; }
            set { _payments = value; }
        }

        /// <summary>
        /// Данные команды служебного комментария
        /// </summary>
        public List<Comentary> Comentaries
        {
            get { return _comentaries; }
            set { _comentaries = value; }
        }

        /// <summary>
        /// Данные команды служебного комментария
        /// </summary>
        public Comentary Information
        {
            get { return _information; }
            set { _information = value; }
        }

        /// <summary>
        /// Данные команды закрытия чека
        /// </summary>
        public EndCheck EndCheck
        {
            get { return _endCheck; }
            set { _endCheck = value; }
        }

        /// <summary>
        /// Данные команды аннулирования чека
        /// </summary>
        public CancelCheck CancelCheck
        {
            get { return _cancelCheck; }
            set { _cancelCheck = value; }
        }

        /// <summary>
        /// Данные команды снятия Z-отчета
        /// </summary>
        public ReportZ ReportZ
        {
            get { return _reportZ; }
            set { _reportZ = value; }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
        }

        public void WriteXml(XmlWriter writer)
        {
            // The packet number goes in as raw text; an int's digits need no escaping.
            writer.WriteStartElement("PacketNumber");
            writer.WriteRaw(IdPacket.ToString());
            writer.WriteEndElement();

            // A null slot still writes an empty element, so every slot name appears in the output
            // whether or not that record is present.
            if (BeginCheck == null)
            {
                writer.WriteStartElement("BeginCheck");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(BeginCheck));

            if (Return == null)
            {
                writer.WriteStartElement("Return");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(Return, "Return"));

            if (Increase == null)
            {
                writer.WriteStartElement("Increase");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(Increase, "Increase"));

            if (AddMoney == null)
            {
                writer.WriteStartElement("AddMoney");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(AddMoney, "AddMoney"));

            if (ExtractMoney == null)
            {
                writer.WriteStartElement("ExtractMoney");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(ExtractMoney, "ExtractMoney"));

            if (Information == null)
            {
                writer.WriteStartElement("Information");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(Information, "Information"));

            if (EndCheck == null)
            {
                writer.WriteStartElement("EndCheck");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(EndCheck));

            if (CancelCheck == null)
            {
                writer.WriteStartElement("CancelCheck");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(CancelCheck));

            if (ReportZ == null)
            {
                writer.WriteStartElement("ReportZ");
                writer.WriteEndElement();
            }
            else
                writer.WriteRaw(Serialize(ReportZ));

            // List items are not renamed, so each one appears under its runtime type name, in list
            // order; empty lists add nothing.
            foreach (var item in Sales)
            {
                writer.WriteRaw(Serialize(item));
            }
            foreach (var item in Comentaries)
            {
                writer.WriteRaw(Serialize(item));
            }
            foreach (var item in Discounts)
            {
                writer.WriteRaw(Serialize(item));
            }
            foreach (var item in Payments)
            {
                writer.WriteRaw(Serialize(item));
            }
        }

        /// <summary>
        /// A new XmlSerializer is built on every call; the type comes from the runtime object, so
        /// null input throws. The root element takes the type's name unless elementName is given.
        /// </summary>
        private string Serialize(object dataToSerialize, string elementName = null)
        {
            using (var stringwriter = new StringWriter())
            {
                var serializer = new XmlSerializer(dataToSerialize.GetType());
                var namespaces = new XmlSerializerNamespaces();
                serializer.Serialize(stringwriter, dataToSerialize, namespaces);
                // StringWriter reports its encoding as utf-16, which is why that exact declaration
                // text is removed. Both Replace calls only match these literal strings.
                var cleanXml = stringwriter.ToString()
                    .Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "")
                    .Replace(
                        @"xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""",
                        "");
                if (elementName == null)
                    return cleanXml;
                // Only the root is renamed; children and attributes stay as they are. For example,
                // a SalesOrReturn root comes back as a Return element.
                var element = XElement.Parse(cleanXml, LoadOptions.PreserveWhitespace);
                element.Name = elementName;
                return element.ToString(SaveOptions.DisableFormatting);
            }
        }
    }
}
