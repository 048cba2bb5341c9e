using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.Shell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALMEBEX.EBTServices.Tests
{
    /// <summary>
    /// Starts the shell's root WorkItem on a fresh copy of a sample family (the sample family by
    /// default) with no card files, by smart card or online as EBT.EBTDeliveryMethod is set in
    /// the reference data.
    /// </summary>
    public static class ShellRun
    {
        public static readonly Guid SampleFamilyId = new Guid("00000000-0000-0000-0007-000000000001");
        /// <summary>A family whose lost (hot) card holds the current period's benefits, waiting to move to its new active card.</summary>
        public static readonly Guid LostCardFamilyId = new Guid("00000000-0000-0000-0007-000000000002");
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static WorkItem Start(bool online = false, Guid? familyId = null)
        {
            Guid family = familyId ?? SampleFamilyId;
            string cards = Path.Combine(Folder, "TestCards");
            if (Directory.Exists(cards))
                Directory.Delete(cards, true);
            Directory.CreateDirectory(Path.Combine(Folder, "TestFamilies"));
            int months = (DateTime.Today.Year - 2026) * 12 + DateTime.Today.Month - 12;
            File.WriteAllText(Path.Combine(Folder, "TestFamilies", family + ".xml"), Regex.Replace(File.ReadAllText(Path.Combine(Folder, "SampleFamily", family + ".xml")), @"\d{4}-\d\d-\d\d",
                date => DateTime.ParseExact(date.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(months).ToString("yyyy-MM-dd")));
            string parameters = Path.Combine(Folder, "Data", "SystemParameters.xml");
            string text = File.ReadAllText(parameters);
            File.WriteAllText(parameters, online ? text.Replace(">Smart Card<", ">Online<") : text.Replace(">Online<", ">Smart Card<"));
            WorkItem root = Program.Start();
            Program.LoadFamily(root, family);
            return root;
        }

        public static string FamilyFile
        {
            get { return Path.Combine(Folder, "TestFamilies", SampleFamilyId + ".xml"); }
        }
    }
}
