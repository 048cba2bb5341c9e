// Stand-in for what the smart cards and the online EBT processor's accounts hold: one XML file per card
// (offline, named by card number) or account (online, named by economic unit number) in the folder of setting
// EBTCardFolder (relative to the program's folder; default Cards).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EDISDataDefinitions;

namespace TALMEBEX.Stubs.EBTProcessor
{
    /// <summary>
    /// A card's or account's benefit periods (newest first) and the transactions applied to it. The first
    /// transaction opens the file with a balance of 0; each later one records the units that a write lowered
    /// on a period it kept (the only purchases these files can show), with the balance left after it.
    /// </summary>
    public class CardFile
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CardFile));

        /// <summary>Online units are "2.50"; offline units are hundredths, "250".</summary>
        public bool Online { get; set; }
        /// <summary>The income family and the card of the last write.</summary>
        public Guid IncomeFamilyId { get; set; }
        public string CardNumber { get; set; }
        public List<BenefitsData> Periods { get; set; } = new List<BenefitsData>();
        public List<CardTransaction> Transactions { get; set; } = new List<CardTransaction>();

        private static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["EBTCardFolder"] ?? "Cards"); }
        }

        /// <summary>The periods of that card or account number; none when it has no file.</summary>
        public static List<BenefitsData> PeriodsOf(string number)
        {
            CardFile file = Load(number);
            return file == null ? new List<BenefitsData>() : file.Periods;
        }

        /// <summary>The file of that card or account number, or null when there is none.</summary>
        public static CardFile Load(string number)
        {
            string path = Path.Combine(Folder, number + ".xml");
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = File.OpenRead(path))
            {
                return (CardFile)Serializer.Deserialize(stream);
            }
        }

        /// <summary>The numbers of all the files.</summary>
        public static IEnumerable<string> Numbers()
        {
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.xml").Select(Path.GetFileNameWithoutExtension) : Enumerable.Empty<string>();
        }

        /// <summary>The file number of a card: its own file (offline), else the account last written with that card (online).</summary>
        public static string NumberOf(string cardNumber)
        {
            return File.Exists(Path.Combine(Folder, cardNumber + ".xml")) ? cardNumber
                : Numbers().FirstOrDefault(number => Load(number).CardNumber == cardNumber) ?? cardNumber;
        }

        /// <summary>
        /// Drops the voided periods and replaces or adds the written ones, matched by start date (as
        /// CardEBTService expects the result), then saves. A card or account with no file gets one.
        /// </summary>
        public static void Write(string number, bool online, Guid incomeFamilyId, string cardNumber, IEnumerable<BenefitsData> voids, IEnumerable<BenefitsData> writes, string transactionId)
        {
            DateTime now = DateTime.Now;
            CardFile file = Load(number);
            if (file == null)
            {
                file = new CardFile { Online = online };
                file.Transactions.Add(new CardTransaction { TransactionDateTime = now, TransactionUniqueId = transactionId });
            }
            file.IncomeFamilyId = incomeFamilyId;
            file.CardNumber = cardNumber;

            List<BenefitsData> before = file.Periods.ToList();
            file.Periods.RemoveAll(period => voids.Any(v => v.StartDate == period.StartDate) || writes.Any(w => w.StartDate == period.StartDate));
            file.Periods = file.Periods.Concat(writes).OrderByDescending(period => period.StartDate).ToList();

            var used = new CardTransaction { TransactionDateTime = now, TransactionUniqueId = transactionId };
            foreach (BenefitsData old in before)
            {
                BenefitsData kept = file.Periods.Find(period => period.StartDate == old.StartDate);
                for (int i = 0; kept != null && i < old.ItemCode.Count; i++)
                {
                    int index = kept.ItemCode.IndexOf(old.ItemCode[i]);
                    decimal lowered = file.Units(old.AvailableUnits[i]) - (index < 0 ? 0 : file.Units(kept.AvailableUnits[index]));
                    if (lowered > 0)
                    {
                        used.Add(old.ItemCode[i], lowered);
                    }
                }
            }
            if (used.ItemCode.Count > 0)
            {
                used.NewBalance = file.Periods.Sum(period => period.AvailableUnits.Sum(units => file.Units(units)));
                file.Transactions.Add(used);
            }

            Directory.CreateDirectory(Folder);
            using (var stream = File.Create(Path.Combine(Folder, number + ".xml")))
            {
                Serializer.Serialize(stream, file);
            }
        }

        public decimal Units(string units)
        {
            return Online ? Convert.ToDecimal(units) : Convert.ToDecimal(units) / 100;
        }
    }

    /// <summary>A transaction on a card file: the units it took off each item code and the balance left.</summary>
    public class CardTransaction
    {
        public DateTime TransactionDateTime { get; set; }
        public string TransactionUniqueId { get; set; }
        public decimal NewBalance { get; set; }
        public List<string> ItemCode { get; set; } = new List<string>();
        public List<decimal> Units { get; set; } = new List<decimal>();

        public void Add(string itemCode, decimal units)
        {
            int index = ItemCode.IndexOf(itemCode);
            if (index < 0)
            {
                ItemCode.Add(itemCode);
                Units.Add(units);
            }
            else
            {
                Units[index] += units;
            }
        }
    }
}
