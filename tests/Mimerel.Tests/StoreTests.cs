/*
 * Checks that Store reloads entries, favourites, marks, volume and guide names from its folder,
 * and that a corrupt library.json makes a new Store fall back to a backup copy.
 */
namespace Mimerel.Tests;
public class StoreTests
{
    [Fact]
    public void LibraryIsThereAgainAfterARestartAndFallsBackToItsBackup()
    {
        var folder=Directory.CreateTempSubdirectory().FullName;
        var store=new Store(folder);
        store.State.Entries.Add(new("1","Rai 1","","http://a"));store.State.Favourites.Add("1");store.State.Marks["1"]=new(12.5,60,DateTimeOffset.Now);store.Save();
        store.State.Volume=40;store.Guide.Names["rai1"]="rai1.it";store.SaveGuide();
        var again=new Store(folder);
        Assert.Equal(("Rai 1",12.5,40,"rai1.it"),(again.State.Entries.Single().Title,again.State.Marks["1"].Position,again.State.Volume,again.Guide.Names["rai1"]));
        Assert.Contains("1",again.State.Favourites);
        // The expected volume of 85 rather than the 40 set later shows that the backup holds an
        // earlier saved state than the main file, while still keeping the Rai 1 entry.
        File.WriteAllText(Path.Combine(folder,"library.json"),"{rotto");
        Assert.Equal((85,"Rai 1"),(new Store(folder).State.Volume,new Store(folder).State.Entries.Single().Title));
    }
}
