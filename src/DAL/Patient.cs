/*
 * A patient row with a string key, name, sex, MRN, date of birth and the source it came from.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TelemedicineDicomListener.DAL
{
    public class Patient
    {
        [Key]
        public string Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Sex { get; set; }

        public string MRN { get; set; }

        /// <summary>
        /// Marks only the date part as meaningful; the stored value still carries a time.
        /// </summary>
        [DataType(DataType.Date)]
        public DateTime DateOfBirth { get; set; }

        public EntitySource Source { get; set; }
    }
}
