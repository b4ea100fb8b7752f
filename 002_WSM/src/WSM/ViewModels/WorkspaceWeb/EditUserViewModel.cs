/*
 * Edit form model for a WorkspacesWebUser whose ten fields match that record's fields of the same
 * names. CopyProperties loads an existing record into the model, so it is called on a new instance
 * before the form shows stored values. No member here writes edits back to the record.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Models;


namespace WSM.ViewModels.WorkspaceWeb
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
        /// Copies all ten fields one to one from record; passing a null record throws
        /// NullReferenceException on the first field read.
        /// </summary>
        public void CopyProperties(WorkspacesWebUser record)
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
