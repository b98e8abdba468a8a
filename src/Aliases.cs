// Classes that older parts call by an older name; the built class under its newer name.
global using PlayerAnims = WeldaVex.BodyClips;
