/*
 * Builds the edit form for a project record and guards its deletion. GetFields yields the basic
 * fields and, when EditableType is DirectSql, a client lookup. When the target is an actual
 * Project, it also yields multi-object editors for times, hostings, payments and contracts, plus
 * an invoice-address lookup. These editors pre-fill new child items with the project's UUID and
 * load their rows through the inherited getGridData. In DirectSql mode, OnEvent refuses a delete
 * while dependent rows exist, and RefreshTarget reloads the project and its Client from the
 * database before editing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Services;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.ProjectsLib.Models.Editables
{
    public class ProjectEditable : ProjectsEditableBase<Project>
    {
        /// <summary>
        /// Fields are produced lazily with yield, so the order of the yield statements is the order
        /// of the fields, and the conditional blocks add or drop fields depending on the mode and
        /// the target.
        /// </summary>
        public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
        {
            yield return this.Field(it => it.Name)
                .WithTitle("Název")
                .WithGrid()
                .WithNotNull("Název projektu je povinný");

            // The client field is offered only in DirectSql mode.
            if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
            {
                yield return this.Field(it => it.ParentUUID)
                    .WithTitle("Klient")
                    .WithNotNull("Klient u projektu je povinný")
                    .WithProjectsLookupEditor<Client>(o =>
                    {
                        o.RepositoryName = "projects";
                        o.AllowNull = true;
                        // The lookup stores the selected Client's UUID into ParentUUID, shows and
                        // sorts the choices by Title, and allows editing the chosen client.
                        o.LookupType = LookupType.Uuid;
                        o.LookupKey = nameof(Client.UUID);
                        o.LookupFields = new List<string>() { nameof(Client.Title) };
                        o.Order = nameof(Client.Title);
                        o.AllowTargetEdit = true;
                        return o;
                    })
                    .WithGrid()
                    .WithGridTemplate<Project>(it => it.Client?.Title);
            }

            yield return this.Field(it => it.Description)
                .WithTitle("Popis")
                .WithEditor()
                .WithGroup("Popisy");

            yield return this.Field(it => it.DomainName)
                .WithTitle("Doména")
                .WithGrid();

            yield return this.Field(it => it.DomainInfo)
                .WithTitle("Info k doméně")
                .WithEditor()
                .WithGroup("Popisy");
            
            yield return this.Field(it => it.VersionControlUrl)
                .WithTitle("Verzování svn/git");

            // The pattern match binds project, which the lambdas below capture. Their filters and
            // new items are tied to this project's UUID, so these editors appear only when a
            // Project instance is being edited.
            if (context.Target is Project project)
            {
                yield return this.Field(it => it.Times)
                    .WithGroup("Časy")
                    .WithMultiObjectEditor<Time>(o =>
                    {
                        // The ProjectUUID column is hidden because OnNewItem always sets it to the
                        // current project. Times use GetFields, while the other collections below
                        // use ListFields.
                        o.OnGetFields = e => e.GetFields(context).Where(it => it.Name != nameof(Time.ProjectUUID));
                        o.OnNewItem = (e, a) =>
                        {
                            // New time entries default to the current project, the "Times" folder,
                            // the current time, a total of 1 and the rate configured in
                            // TimeProcessingOptions. That rate is read from the service container
                            // each time an item is created.
                            a.ProjectUUID = project.UUID;
                            a.FolderName = "Times";
                            a.Date = DateTime.Now;
                            a.TotalTime = 1;
                            a.Rate = Environment.GetService<Microsoft.Extensions.Options.IOptions<TimeProcessingOptions>>().Value.Rate;
                            return a;
                        };
                        // The filter is a Dynamic LINQ string. For project UUID abc it becomes
                        // ProjectUUID == "abc". Passing false sorts by Date descending, so the
                        // newest entries come first.
                        o.OnGetData = async e => await getGridData<Time>($"{nameof(Time.ProjectUUID)} == \"{project.UUID}\"", nameof(Time.Date), false);
                    });

                yield return this.Field(it => it.Hostings)
                    .WithGroup("Hostingy")
                    .WithMultiObjectEditor<Hosting>(o =>
                    {
                        o.OnGetFields = e => e.ListFields(context).Where(it => it.Name != nameof(Hosting.ParentUUID));
                        o.OnNewItem = (e, a) =>
                        {
                            a.ParentUUID = project.UUID;
                            a.FolderName = "Hostings";
                            return a;
                        };
                        // The ascending argument is omitted here, so hostings are listed by
                        // DomainName in ascending order.
                        o.OnGetData = async e => await getGridData<Hosting>($"{nameof(Hosting.ParentUUID)} == \"{project.UUID}\"", nameof(Hosting.DomainName));
                    });


                yield return this.Field(it => it.Payments)
                    .WithGroup("Platby")
                    .WithMultiObjectEditor<Payment>(o =>
                    {
                        o.OnGetFields = e => e.ListFields(context).Where(it => it.Name != nameof(Payment.ProjectUUID));
                        o.OnNewItem = (e, a) =>
                        {
                            a.ProjectUUID = project.UUID;
                            a.FolderName = "Payments";
                            return a;
                        };
                        // Payments are listed newest first by Date.
                        o.OnGetData = async e => await getGridData<Payment>($"{nameof(Payment.ProjectUUID)} == \"{project.UUID}\"", nameof(Payment.Date), false);
                    });

                yield return this.Field(it => it.InvoiceAddressUUID)
                    .WithTitle("Fakturační adresa")
                    .WithProjectsLookupEditor<Address>(o =>
                    {
                        o.RepositoryName = "projects";
                        o.LookupType = LookupType.Uuid;
                        o.LookupKey = nameof(Address.UUID);
                        // Tripled braces in the interpolated string emit literal braces, giving
                        // the template {Name} {Street} {City}.
                        o.LookupFormat = $"{{{nameof(Address.Name)}}} {{{nameof(Address.Street)}}} {{{nameof(Address.City)}}}";
                        o.AllowTargetEdit = true;
                        o.OnFilter = q =>
                        {
                            // Only addresses whose ParentUUID matches the project's ParentUUID are
                            // offered, which ties them to the project's client.
                            q = q.Where(a => a.ParentUUID == project.ParentUUID);
                            return q;
                        };
                        return o;
                    });

                yield return this.Field(it => it.Contracts)
                   .WithGroup("Zakázky")
                   .WithMultiObjectEditor<Contract>(o =>
                   {
                       o.OnGetFields = e => e.ListFields(context).Where(it => it.Name != nameof(Contract.ParentUUID));
                       o.OnNewItem = (e, a) =>
                       {
                           a.ParentUUID = project.UUID;
                           a.FolderName = "Contracts";
                           return a;
                       };
                       // Contracts are listed with the latest DateFrom first.
                       o.OnGetData = async e => await getGridData<Contract>($"{nameof(Contract.ParentUUID)} == \"{project.UUID}\"", nameof(Contract.DateFrom), false);
                   });
            }
        }

        public override EditableOptions GetOptions(EditableContext context)
        {
            return new EditableOptions()
            {
                EditTitle = "Upravit projekt",
                AllowPopupCreate = true,
                AllowPopupEdit = true,
                AllowDelete = true,
                AllowAutosave = ProjectsLibHelper.AutoSave,
            };
        }

        /// <summary>
        /// The checks run before base.OnEvent, so a thrown exception stops the delete from
        /// proceeding. Other event types pass straight to the base.
        /// </summary>
        public override Task OnEvent(EditableEventArgs e)
        {
            switch (e.EventType)
            {
                case EditableEventType.Delete:
                    var project = e.Context.GetTarget<Project>();
                    if (project is not null)
                    {
                        // Dependent rows are checked only in DirectSql mode. The checks run in
                        // order: contracts, times, hostings, payments, then TaskProcessing
                        // entries, and only the first match is reported.
                        if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
                        {
                            // The context opens on the project's own repository and is disposed
                            // when the enclosing block ends.
                            using var ctx = RepositoryDbContext.Create(project.Repository);
                            if (ctx.Set<Contract>().Any(it => it.ParentUUID == project.UUID))
                                throw new Exception($"Nelze smazat projekt {project.Name} ({project.UUID}), protože obsahuje zakázky.");
                            if (ctx.Set<Time>().Any(it => it.ProjectUUID == project.UUID))
                                throw new Exception($"Nelze smazat projekt {project.Name} ({project.UUID}), protože obsahuje časy.");
                            if (ctx.Set<Hosting>().Any(it => it.ParentUUID == project.UUID))
                                throw new Exception($"Nelze smazat projekt {project.Name} ({project.UUID}), protože obsahuje hostings.");
                            if (ctx.Set<Payment>().Any(it => it.ProjectUUID == project.UUID))
                                throw new Exception($"Nelze smazat projekt {project.Name} ({project.UUID}), protože obsahuje platby.");
                            if (ctx.Set<TaskProcessing>().Any(it => it.ProjectUUID == project.UUID))
                                throw new Exception($"Nelze smazat projekt {project.Name} ({project.UUID}), protože obsahuje časy kalendáře.");
                        }
                    }
                    break;
            }
            return base.OnEvent(e);
        }

        /// <summary>
        /// Replaces context.Target with a fresh database copy that includes Client. A null target,
        /// or any mode other than DirectSql, leaves the target unchanged.
        /// </summary>
        public override void RefreshTarget(EditableContext context)
        {
            if (context.Target is not null)
            {
                var target = (Project)context.Target;
                // A dummy target being created has no database row yet, so it is left as it is.
                if (context.ForCreate && target.IsDummy)
                {
                    return;
                }

                if (ProjectsLibHelper.EditableType == EditableType.DirectSql)
                {
                    using var ctx = RepositoryDbContext.Create(target.Repository);
                    var q = ctx.Set<Project>()
                        .Include(it => it.Client)
                        .Where(it => it.UUID == target.UUID);
                    // When no row matches, the generated SQL is included in the exception message.
                    // Otherwise a second query loads the row, and it replaces the target in the
                    // context.
                    if (!q.Any())
                        throw new Exception($"Nenalezen projekt {target.UUID} sql: {SqlHelpers.GetSql(q)}");
                    else
                    {
                        target = q.FirstOrDefault();
                        context.Target = target;
                    }
                }
            }
        }
    }
}
