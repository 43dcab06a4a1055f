/*
 * Messenger messages that each carry a Stop, one type per action, so a recipient can register for
 * only the action it handles.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace whereDaBus.Models {
    public class AddStopMessage(Stop value) : ValueChangedMessage<Stop>(value) { }

    public class DeleteStopMessage(Stop value) : ValueChangedMessage<Stop>(value) { }

    public class UpdateStopMessage(Stop value) : ValueChangedMessage<Stop>(value) { }

    public class RequestedStopMessage(Stop value) : ValueChangedMessage<Stop>(value) { }

    public class StopRefreshMessage(Stop value) : ValueChangedMessage<Stop>(value) { }
}
