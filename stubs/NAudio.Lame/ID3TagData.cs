// Stand-in for NAudio.Lame's ID3TagData: the program only passes null, so it carries no tag fields.
namespace NAudio.Lame
{
    public class ID3TagData
    {
    }
}
