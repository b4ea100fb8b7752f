/*
 * Edit form model for a WorkspacesPoolUser whose ten fields match that record's fields of the same
 * names. CopyProperties fills the model from an existing record, so it is called on a fresh
 * instance before the form shows current values. Nothing here writes edits back to the record.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Models;

namespace WSM.ViewModels.WorkspacePool
{
    public class EditUserViewModel
    {
        public int Id { get; set; }

        public string Username { get; set; }

        public string Firstname { get; set; }

        public string Surname { get; set; }

        public string Country { get; set; }

        public string Function { get; set; }

        public string ChargeCode { get; set; }

        public string BillingContact { get; set; }

        public string SecondaryContact { get; set; }

        public string Firm { get; set; }

        /// <summary>
        /// Overwrites each of the ten fields one to one from record; a null record throws
        /// NullReferenceException at the first read.
        /// </summary>
        public void CopyProperties(WorkspacesPoolUser record)
        {
            this.Id = record.Id;
            this.Username = record.Username;
            this.Firstname = record.Firstname;
            this.Surname = record.Surname;
            this.Country = record.Country;
            this.Function = record.Function;
            this.ChargeCode = record.ChargeCode;
            this.BillingContact = record.BillingContact;
            this.SecondaryContact = record.SecondaryContact;
            this.Firm = record.Firm;
        }
    }
}
