using System;
using System.Collections.Generic;

namespace AGCAM40D.Utilities
{
    /// <summary>
    /// Patient details filled from the per-patient CSV by PatientInfomationReader.
    /// </summary>
    public class Patient
    {
        public Patient()
        {
            Prepare = new List<string>();
            Address = new List<string>();
            // BirthDay stays today's date when the CSV has no usable birthday.
            BirthDay = DateTime.Today;
        }
        /// <summary>
        /// Patient No
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Issuer Of Patient Id
        /// </summary>
        public string SubCode { get; set; }
        /// <summary>
        /// Karute No
        /// </summary>
        public string KaruteCode { get; set; }
        public string KanaName { get; set; }
        public string KanjiName { get; set; }
        public DateTime BirthDay { get; set; }
        /// <summary>
        /// 1:Male, 2: Female
        /// </summary>
        public string Gender { get; set; }
        /// <summary>
        /// Patient Insurance Book
        /// </summary>
        public string InsuranceBook { get; set; }
        /// <summary>
        /// Insurance Symbol
        /// </summary>
        public string Symbol { get; set; }
        
        /// <summary>
        /// Insurance Number
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// Insurance Name
        /// </summary>
        public string InsuranceName { get; set; }
        
        /// <summary>
        /// Name of folder to store image
        /// </summary>
        public string ImageCode { get; set; }
        /// <summary>
        /// Gets the ETC1 to ETC7, AGE and LIST_DATA columns in file order.
        /// </summary>
        public List<string> Prepare { get; set; }

        public string PostCode { get; set; }
        /// <summary>
        /// Gets AD1 and AD2 in that order, skipping any empty ones.
        /// </summary>
        public List<string> Address { get; set; }
        public string Mail { get; set; }
        public string PhoneNumber { get; set; }

    }
}
