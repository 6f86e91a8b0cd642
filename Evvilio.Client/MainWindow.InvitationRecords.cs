/*
 * Declares three nested positional records for invitation and player-directory data, using
 * parameter defaults to fill fields that callers leave out.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow:Window{
 /// <summary>
 /// Trailing defaults mean a call with only the first eleven values gets no game id, an unconfirmed
 /// recipient, "normal" pace and RequiresBoth false.
 /// </summary>
 sealed record HumanInvitation(string Id,string SenderId,string RecipientId,string SenderName,string SenderAvatar,int SenderRating,string GameType,int TargetPoints,DateTimeOffset CreatedAt,DateTimeOffset ExpiresAt,string Status,string? GameId=null,bool RecipientConfirmed=false,string Pace="normal",string? SeriesOfferId=null,bool RequiresBoth=false);
 /// <summary>
 /// Pairs an invitation with a game id.
 /// </summary>
 sealed record InvitationAccept(HumanInvitation Invitation,string GameId);
 /// <summary>
 /// Built from only id, name, avatar and rating, a player is "available", "single", viewer-free and
 /// accepting invitations.
 /// </summary>
 sealed record DirectoryPlayer(string Id,string Name,string Avatar,int Rating,string Status="available",string? Opponent=null,int Viewers=0,string GameType="single",InvitationAvailability? Invitations=null,string? Portrait=null,bool AcceptsInvitations=true);
}
