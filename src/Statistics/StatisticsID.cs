/*
 * Event numbers of the statistics mails. Exit is posted by StatisticsService when the program
 * quits, which makes CarrierPigeon send the last batch at once.
 */
namespace dalroren.Statistics
{
    public enum StatisticsID
    {
        Exit = 1,
        UserLogin,
        ShowEditorCount,
        NoteSelectorSelect,
        InserSingerTrackMenuClick,
        InserMIDITrackMenuClick,
        InserBeatTrackMenuClick,
        InserAccTrackMenuClick,
        InserAccCommandSucess,
        InserMIDICommandSucess,
        InsertAutoBreath,
        InsertBreath,
        InsertRest,
        LyricEditExposure,
        LyricEditSubmit,
        VolumeEdit,
        ReverbClick,
        ParaModeClick,
        ParaModeCommandSucess,
        BPMSetting,
        KeySignatureSetting,
        KeyTypeModeClick,
        ProjectTypeButtonClick,
        SingerSelectFormOK,
        PublishOpus,
        PublishOpusConfirm,
        PublishOpusResult,
    }
}
