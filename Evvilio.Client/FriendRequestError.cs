namespace Evvilio.Client;

internal static class FriendRequestError
{
    /// <summary>
    /// The message for a refused friend request; code is null when the request failed in transit.
    /// translate takes the Hebrew text first, like MainWindow.T.
    /// </summary>
    public static string Text(string? code, Func<string, string, string> translate) => code switch
    {
        "friend_duplicate" => translate("כבר נשלחה בקשת חברות לשחקן הזה.", "A friend request to this player already exists."),
        "friend_request_limited" => translate("לא ניתן לשלוח עוד בקשות חברות כרגע.", "No more friend requests can be sent right now."),
        _ => translate("בקשת החברות לא נשלחה. נסו שוב.", "The friend request was not sent. Try again.")
    };
}
