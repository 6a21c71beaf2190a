using System;
using System.IO;
using System.Windows.Forms;

namespace Orbit
{
  /// <summary>
  /// Trial check of the test version: 30 days from the first start, whose date is kept in the data folder.
  /// </summary>
  class Licensing
  {
    const int TrialDays=30;
    readonly DateTime first;
    public Licensing(string product, string root)
    {
      string data=Path.Combine(root,"data"), file=Path.Combine(data,product+".trial"); Directory.CreateDirectory(data);
      if(!File.Exists(file))File.WriteAllText(file,DateTime.UtcNow.ToString("o"));
      // An unreadable date counts as an ended trial.
      if(!DateTime.TryParse(File.ReadAllText(file).Trim(),null,System.Globalization.DateTimeStyles.RoundtripKind,out first))first=DateTime.MinValue;
    }
    int DaysLeft{ get{ return (int)Math.Ceiling(first.AddDays(TrialDays).Subtract(DateTime.UtcNow).TotalDays); } }
    public bool EnsureAllowed(){ if(DaysLeft>0)return true; MessageBox.Show("Срок действия тестовой версии закончился.","Maestro Home"); return false; }
    public void Attach(Form form){ form.Text+=" · тестовая версия, осталось дней: "+Math.Max(0,DaysLeft); }
  }
}
