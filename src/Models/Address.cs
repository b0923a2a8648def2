/*
 * Address content record with company, postal, contact and type fields, created with its type name
 * passed to the base constructor and placed in the projects repository. Its string properties are
 * declared non-nullable but start out null, so they are not guaranteed to be set.
 */
using Elvavex.Contents;
using System;

namespace Elvavex.ProjectsLib.Models
{
    public class Address : ContentBase
    {
        public override int Priority => 2;

        public Address() : base("Address") { Repository = "projects"; }

        public virtual string Company { get; set; } = null!;
        public virtual string Name { get; set; } = null!;
        public virtual string Street { get; set; } = null!;
        public virtual string Number { get; set; } = null!;
        public virtual string City { get; set; } = null!;
        public virtual string PostNumber { get; set; } = null!;
        public virtual string CompanyId { get; set; } = null!;
        public virtual string CompanyVatNumber { get; set; } = null!;
        public virtual string Type { get; set; } = null!;
        public virtual string Email { get; set; } = null!;
        public virtual string Phone { get; set; } = null!;
    }
}
