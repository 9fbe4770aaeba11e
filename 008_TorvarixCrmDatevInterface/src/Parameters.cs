/*
 * Carries the settings of one export request; Tools.ParseParameters fills all properties except
 * DatevExportReference, CreateNote and CreateEmail, which otherwise keep their defaults of null
 * and false.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface
{
    public struct Parameters
    {
       
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public String Password { get; set; }
        public String NickName { get; set; }
        public String AccountingNumber { get; set; }
        public Guid DatevId { get; set; }
        public Boolean Protocol { get; set; }
        public String UserName { get; set; }
        public EntityReference DatevExportReference { get; set; }

        public Boolean CreateNote { get; set; }
        public Boolean CreateEmail { get; set; }
    }
}
