/*
 * Tests that clearing a saved account does not throw and creates no folder when nothing was saved,
 * and that it deletes an existing saved file.
 */
using System.Reflection;
using TaldeRen.App;

namespace TaldeRen.Tests.AppServices;

public sealed class SavedAccountStoreTests
{
    [Fact]
    public void Clearing_works_before_anything_was_saved_and_removes_a_saved_file()
    {
        var folder = Path.Combine(Path.GetTempPath(), "accounts-" + Guid.NewGuid().ToString("N"));
        var store = new SavedAccountStore("http://127.0.0.1:5088", folder);
        store.Clear();
        Assert.False(Directory.Exists(folder));

        // Reads the private field "file" by reflection to learn where the store keeps its file;
        // renaming that field breaks this test.
        var file = (string)typeof(SavedAccountStore).GetField("file", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(file, [1, 2, 3]);
        try
        {
            store.Clear();
            Assert.False(File.Exists(file));
        }
        finally { Directory.Delete(folder, true); }
    }
}
