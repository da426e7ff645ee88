/*
 * Unit tests for NavigationHistory's back and forward moves and for FilePresentation's filtering
 * and folder titles.
 */
using JalsaLor.Client.Core.Workspace;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Tests;

public sealed class WorkspaceHelpersTests
{
    [Fact]
    public void HistoryGoesBackAndForwardAndANewVisitClearsForward()
    {
        var connection = Guid.NewGuid();
        var history = new NavigationHistory();
        history.Visit(new WorkspaceLocation(connection, ""));
        history.Visit(new WorkspaceLocation(connection, "Photos"));
        history.Visit(new WorkspaceLocation(connection, "Photos/2024"));

        Assert.Equal("Photos", history.GoBack()?.Prefix);
        // Two steps back from the third visit reach the root.
        Assert.Equal("", history.GoBack()?.Prefix);
        Assert.False(history.CanGoBack);
        // Going back past the first entry returns null instead of throwing.
        Assert.Null(history.GoBack());
        Assert.Equal("Photos", history.GoForward()?.Prefix);
        Assert.True(history.CanGoForward);

        // Visiting from the middle drops the forward entries, and back then returns to "Photos",
        // the entry before "Videos".
        history.Visit(new WorkspaceLocation(connection, "Videos"));
        Assert.False(history.CanGoForward);
        Assert.Equal("Photos", history.GoBack()?.Prefix);
    }

    [Fact]
    public void FilterKeepsMatchingNamesAndMediaWithFolders()
    {
        ObjectEntry[] objects =
        [
            new("Trips", "Trips", true, 0, null, null),
            new("sea.JPG", "sea.JPG", false, 10, null, null),
            new("seaside.mp4", "seaside.mp4", false, 20, null, null),
            new("sea-notes.txt", "sea-notes.txt", false, 5, null, null),
        ];

        // The query is trimmed and matched without case, and the folder "Trips" fails the name
        // match.
        Assert.Equal(["sea.JPG", "seaside.mp4", "sea-notes.txt"], FilePresentation.Filter(objects, " SEA ", false).Select(item => item.Name));
        // With the flag set and an empty query, the text file is dropped while the folder and
        // media stay.
        Assert.Equal(["Trips", "sea.JPG", "seaside.mp4"], FilePresentation.Filter(objects, "", true).Select(item => item.Name));
        // The folder is dropped here because its name does not contain "side".
        Assert.Equal(["seaside.mp4"], FilePresentation.Filter(objects, "side", true).Select(item => item.Name));
    }

    [Fact]
    public void FolderTitleNamesTheRootAndTheLastFolder()
    {
        Assert.Equal("Облако", FilePresentation.FolderTitle(""));
        // The trailing slash is ignored and the last folder segment is the title.
        Assert.Equal("2024", FilePresentation.FolderTitle("Photos/Trips/2024/"));
    }
}
