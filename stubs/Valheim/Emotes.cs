// Stand-in for Valheim's Emotes (no engine here): the emote names the radial menu offers.
public enum Emotes { Wave, Sit, Challenge, Cheer, ThumbsUp, Point, Bow, Dance, Relax, Rest }
