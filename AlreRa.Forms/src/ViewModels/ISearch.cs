/*
 * Defines search result contracts: ISearch gives a kind from ESearchType, an identifier, a
 * description and a settable path, and ILoyaltyCustomer extends it with cards, name, contact
 * details, registration date and level, while IBasic stands apart as a code and description pair.
 */
using System;
using System.Collections.Generic;
using Syvatec.Forms.ViewModels;

namespace AlreRa.Forms.ViewModels
{
    public enum ESearchType
    {
        LoyaltyCustomer,
        Customer,
        Coupon,
        Gift,
        Product,
        ProductCategory,
        Barcode,
        BarcodeSerialNumber,
        SerialNumber,
        ReceiptLine
    }

    public interface ISearch
    {
        public ESearchType Type { get; }
        public string TypeName { get; }
        /// <summary>
        /// Path is the only settable member of ISearch, so implementers must allow it to change
        /// after construction.
        /// </summary>
        public String Path { get; set; }

        public String Id { get; }
        public String Description { get; }
    }

    public interface IBasic
    {
        public String Code { get; }
        public String Description { get; }
    }

    public interface ILoyaltyCustomer : ISearch
    {
        public List<string> Cards { get; }
        public String Name { get; }
        public String Surname { get; }
        public String Email { get; }
        public String Phone { get; }
        public DateTime RegistrationDate { get; }
        public int Level { get; }
    }
}
