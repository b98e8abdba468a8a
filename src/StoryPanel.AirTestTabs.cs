/*
 * Draws three immediate-mode GUI views of the story panel: an air tab, a test tab and a quest
 * tracker. The air tab turns the weather, lightning, sky, shake, music and mix controls into text
 * commands for StoryAir or StoryAudio, all sharing the _airAll flag, and shows each command as a
 * copyable line. The test tab builds button groups from quest, location, scene and clip data plus
 * an optional _test.txt, and caches them until StoryQuests.ReadCount changes. Track lists quests,
 * world keys and per-stage status, and lets the user jump, choose or reset. Every Begin layout
 * call must be matched by an End on every return path, because these methods run on each GUI pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using static System.String;

namespace WeldaVex;
internal partial class StoryPanel : MonoBehaviour {
  private void AirTabDraw(){
    // Extra goes only into the copyable lines; the Play and Panel calls take _airAll as a separate
    // argument instead.
    string Extra=_airAll?" all":"";
    GUILayout.BeginHorizontal();
    _airAll=GUILayout.Toggle(_airAll," для всіх у світі (all) — інакше лише в тебе");
    GUILayout.EndHorizontal();
    GUILayout.BeginHorizontal();
    GUILayout.BeginVertical(GUILayout.Width(300f));
    GUILayout.Label("Погода",_head);
    _envScroll=GUILayout.BeginScrollView(_envScroll,GUILayout.Height(330f));
    // A pick only stores the environment name; nothing is sent until the show button is pressed.
    if(EnvMan.instance!=null)foreach(EnvSetup Env in EnvMan.instance.m_environments)
                       if(Env!=null)if(GUILayout.Button(Env.m_name,Env.m_name==_envPick?_sel:GUI.skin.button))_envPick=Env.m_name;
    GUILayout.EndScrollView();
    GUILayout.BeginHorizontal();
    GUILayout.Label("Секунд: "+Mathf.RoundToInt(_envSecs),GUILayout.Width(100f));
    // Rounding makes the slider snap to whole seconds between 5 and 600.
    _envSecs=Mathf.Round(GUILayout.HorizontalSlider(_envSecs,5f,600f,GUILayout.Width(170f)));
    GUILayout.EndHorizontal();
    GUILayout.BeginHorizontal();
    if(GUILayout.Button("Показати"))StoryAir.Play("weather "+_envPick+" "+Mathf.RoundToInt(_envSecs),_airAll);
    if(GUILayout.Button("Прибрати"))StoryAir.Play("weather off",_airAll);
    GUILayout.EndHorizontal();
    Line("","weather "+_envPick+" "+Mathf.RoundToInt(_envSecs)+Extra);
    GUILayout.EndVertical();
    GUILayout.Space(12f);
    GUILayout.BeginVertical(GUILayout.Width(300f));
    GUILayout.Label("Блискавки",_head);
    GUILayout.BeginHorizontal();
    if(GUILayout.Button("Перед очима",_boltAhead?_sel:GUI.skin.button))_boltAhead=true;
    if(GUILayout.Button("Довкола",!_boltAhead?_sel:GUI.skin.button))_boltAhead=false;
    GUILayout.EndHorizontal();
    GUILayout.BeginHorizontal();
    GUILayout.Label("Скільки: "+Mathf.RoundToInt(_bolts),GUILayout.Width(100f));
    _bolts=Mathf.Round(GUILayout.HorizontalSlider(_bolts,1f,12f,GUILayout.Width(170f)));
    GUILayout.EndHorizontal();
    // With _boltAhead on and _bolts at 3, this builds "bolt ahead 3"; when off, it builds "bolt
    // near 3".
    string Strike="bolt "+(_boltAhead?"ahead":"near")+" "+Mathf.RoundToInt(_bolts);
    if(GUILayout.Button("Показати"))StoryAir.Play(Strike,_airAll);
    Line("",Strike+Extra);
    GUILayout.Space(8f);
    GUILayout.Label("Тор у небі",_head);
    if(GUILayout.Button("Показати"))StoryAir.Play("thor",_airAll);
    Line("","thor"+Extra);
    GUILayout.Space(8f);
    GUILayout.Label("Тряска",_head);
    GUILayout.BeginHorizontal();
    GUILayout.Label("Сила: "+F1(_shake),GUILayout.Width(100f));
    // Scaling by ten, rounding and dividing snaps to one decimal: a raw 1.27 becomes 12.7, then
    // 13, then 1.3.
    _shake=Mathf.Round(GUILayout.HorizontalSlider(_shake,.1f,3f,GUILayout.Width(170f))*10f)/10f;
    GUILayout.EndHorizontal();
    if(GUILayout.Button("Показати"))StoryAir.Play("shake "+F1(_shake),_airAll);
    Line("","shake "+F1(_shake)+Extra);
    GUILayout.EndVertical();
    GUILayout.Space(12f);
    GUILayout.BeginVertical();
    GUILayout.Label("Музика: наша і гри",_head);
    _musicScroll=GUILayout.BeginScrollView(_musicScroll,GUILayout.Height(120f));
    // Catalog names filtered to tracks come first, then game tracks; a name found in both lists
    // gets two buttons, and both highlight when picked.
    foreach(string One in AudioBank.Names())if(AudioBank.IsTrack(One))
                       if(GUILayout.Button(One,One==_musicPick?_sel:GUI.skin.button))_musicPick=One;
    foreach(string One in Audio.GameTracks())if(GUILayout.Button(One,One==_musicPick?_sel:GUI.skin.button))_musicPick=One;
    GUILayout.EndScrollView();
    GUILayout.BeginHorizontal();
    // The show button is disabled while no track is picked, and GUI.enabled is restored at once so
    // the silence and game-music buttons stay usable.
    GUI.enabled=_musicPick.Length>0;
    if(GUILayout.Button("Показати"))StoryAudio.Panel("music "+_musicPick+" 2",_airAll);
    GUI.enabled=true;
    if(GUILayout.Button("Тиша"))StoryAudio.Panel("music off 2",_airAll);
    if(GUILayout.Button("Музика гри"))StoryAudio.Panel("music game 2",_airAll);
    GUILayout.EndHorizontal();
    if(_musicPick.Length>0)Line("","music "+_musicPick+" 3"+Extra);
    GUILayout.Label("Решта звуків",_head);
    MixRow("Світ","world",ref _mixWorld,Extra);
    MixRow("Вітер, море, фон","ambient",ref _mixAmbient,Extra);
    MixRow("Музика","music",ref _mixMusic,Extra);
    GUILayout.BeginHorizontal();
    // Besides ending panel audio, this puts the three mix fields back to 1 so the sliders match
    // the reset state.
    if(GUILayout.Button("Скинути все")){StoryAudio.PanelEnd(_airAll);_mixWorld=_mixAmbient=_mixMusic=1f;}
    if(GUILayout.Button("Що звучить"))Note=Audio.Report();
    GUILayout.EndHorizontal();
    GUILayout.Label("Звуки каталогу",_head);
    _soundScroll=GUILayout.BeginScrollView(_soundScroll,GUILayout.Height(90f));
    // Catalog sounds play through PanelSound without _airAll, and Note shows the matching console
    // form.
    foreach(string One in AudioBank.Names())
      if(GUILayout.Button("▶ "+One)){StoryAudio.PanelSound(One);Note="sound "+One+" player";}
    GUILayout.EndScrollView();
    GUILayout.EndVertical();
    GUILayout.EndHorizontal();
  }

  /// <summary>
  /// Shows a command in a text field whose returned value is discarded, so any edit reverts on the
  /// next pass; the copy button is the real way out. An empty Title skips the heading.
  /// </summary>
  private void Line(string Title,string Line){
    if(Title.Length>0)GUILayout.Label(Title,_head);
    GUILayout.BeginHorizontal();
    GUILayout.TextField(Line);
    if(GUILayout.Button("Копіювати",GUILayout.Width(100f))){GUIUtility.systemCopyBuffer=Line;Note="Скопійовано: "+Line;}
    GUILayout.EndHorizontal();}

  /// <summary>
  /// Invariant culture keeps a dot separator whatever the system locale, and "0.#" drops a zero
  /// fraction: 2.0 gives "2", 1.5 gives "1.5".
  /// </summary>
  private static string F1(float V)=>V.ToString("0.#",CultureInfo.InvariantCulture);

  /// <summary>
  /// Fixed groups come first, then the cached generated groups, then the dummy groups; the clip
  /// list is built once, on first draw.
  /// </summary>
  private void TestTabDraw(){
    GUILayout.BeginHorizontal();
    _testScroll=GUILayout.BeginScrollView(_testScroll,GUILayout.Width(740f));
    TestGroup("Почати заново (стерти персонажа — потім вийди зі світу й зайди знову)",TestStart);
    TestGroup("Ворони й час",TestRaven);
    TestGroup("Стан",TestState);
    // A changed read count means quest files were reloaded, so the generated groups are rebuilt
    // before they are drawn.
    if(_testVersion!=StoryQuests.ReadCount)TestRowsMade();
    foreach(KeyValuePair<string,List<TestRow>>Group in _testMade)TestGroup(Group.Key,Group.Value);
    TestGroup("Манекен",TestStage);
    if(_testClips==null)TestClipsMade();
    TestGroup("Манекен грає кліп",_testClips);
    GUILayout.EndScrollView();
    GUILayout.BeginVertical();
    GUILayout.Label("Відповідь",_head);
    _testOut=GUILayout.BeginScrollView(_testOut);
    GUILayout.Label(_testSaid,_hint);
    GUILayout.EndScrollView();
    GUILayout.EndVertical();
    GUILayout.EndHorizontal();}
/// <summary>
/// Group order is forget rows, teleport rows, one stage-jump group per quest, then scenes;
/// AuthorRows then merges or appends author groups.
/// </summary>
private void TestRowsMade(){
      _testVersion=StoryQuests.ReadCount;_testMade.Clear();
      List<TestRow>Forget=new(),Go=new(),Scenes=new();
      HashSet<string>Seen=new();
      foreach(StoryQuests.QuestDef One in StoryQuests.Quests){
        Forget.Add(new TestRow("Забути: "+One.Id,"story forget "+One.Id,true));
        foreach(StoryQuests.StageDef Stage in One.Stages){
          // Start and done lines are scanned together, and each line beginning "spot " contributes
          // its second word. For example, "spot cave_mouth" yields cave_mouth and later a "story
          // tp me.cave_mouth" row; the HashSet keeps one row per name.
          List<string>Spots=new(Stage.Start);Spots.AddRange(Stage.Done);
          foreach(string Spot in Spots)if(Spot.StartsWith("spot ")){string[]Bits=Spot.Split(' ');if(Bits.Length>1)Seen.Add(Bits[1]);}}}
      foreach(Loc Place in Locs.All)Go.Add(new TestRow(Place.Title,"story tp "+Place.Id,false));
      foreach(string Own in Seen)Go.Add(new TestRow("Своя: "+Own,"story tp me."+Own,false));
      // Scenes are loaded here so StoryScenes.Scenes is filled before rows are made from it.
      StoryScenes.Load();
      foreach(StoryScenes.SceneDef Def in StoryScenes.Scenes)Scenes.Add(new TestRow(Def.Id,"story scene "+Def.Id,false));
      _testMade.Add(new KeyValuePair<string,List<TestRow>>("Забути квест",Forget));
      _testMade.Add(new KeyValuePair<string,List<TestRow>>("Перенестись",Go));
      foreach(StoryQuests.QuestDef One in StoryQuests.Quests){
        List<TestRow>Stages=new();
        foreach(StoryQuests.StageDef Stage in One.Stages)Stages.Add(new TestRow(Stage.Id,"story jump "+One.Id+" "+Stage.Id,false));
        _testMade.Add(new KeyValuePair<string,List<TestRow>>((One.Name.Length>0?One.Name:One.Id)+": стати на етап",Stages));}
      _testMade.Add(new KeyValuePair<string,List<TestRow>>("Зіграти сцену",Scenes));
      AuthorRows();}
/// <summary>
/// Reads author rows from _test.txt in the story source folder, one "group | label | console line
/// [| sure]" entry per line, and does nothing when there is no source folder or file.
/// </summary>
void AuthorRows(){
    string Source=StoryFiles.Source==null?null:Path.Combine(StoryFiles.Source,"_test.txt");
    if(Source==null||!File.Exists(Source))return;
    string Text;
    // A read failure is logged and leaves the generated groups as they are.
    try{Text=File.ReadAllText(Source,Encoding.UTF8);}catch(Exception Err){Story.Log("test: "+Source+": "+Err.Message);return;}
    foreach(KeyValuePair<int,string> Line in StoryFiles.Lines(Text)){
      string[] Bits=Line.Value.Split('|');
      // Lines with fewer than three pieces are logged with their line key and skipped.
      if(Bits.Length<3){Story.Log("test: _test.txt:"+Line.Key+": «група | напис | рядок консолі [| sure]»");continue;}
      string GroupId=Bits[0].Trim();List<TestRow>Group=null;
      // There is no break, so if two groups share a key the last one receives the row.
      foreach(KeyValuePair<string,List<TestRow>>Have in _testMade)if(Have.Key==GroupId)Group=Have.Value;
      if(Group==null){Group=new List<TestRow>();_testMade.Add(new KeyValuePair<string,List<TestRow>>(GroupId,Group));}
      // Only a fourth piece equal to "sure" after trimming marks the row as needing a second
      // press.
      Group.Add(new TestRow(Bits[1].Trim(),Bits[2].Trim(),Bits.Length>3&&Bits[3].Trim()=="sure"));}
  }
  private void TestClipsMade(){
    _testClips=new List<TestRow>();
    // Only eased clips get a row, and rows are sorted ordinally by label so the order does not
    // depend on dictionary order.
    foreach(KeyValuePair<string,PAnimClip>One in BodyClips.Clips)if(One.Value.Eased)
      _testClips.Add(new TestRow(One.Key,"stage play "+One.Key,false));
    _testClips.Sort((A,B)=>string.CompareOrdinal(A.Word,B.Word));}
  private void TestGroup(string Title,IList<TestRow>Rows){GUILayout.Label(Title,_head);TestButtons(Rows);}
  private void TestButtons(IList<TestRow>Rows){
    // Lays out five buttons per line; 12 rows give lines of 5, 5 and 2.
    for(int At=0;At<Rows.Count;At+=5){
      GUILayout.BeginHorizontal();
      for(int N=At;N<At+5&&N<Rows.Count;N++){
        // Ask marks the one sure row that is waiting for its confirming press; it shows a confirm
        // label in the selected style.
        TestRow R=Rows[N];bool Ask=R.Sure&&_testSure==R.Line;
        if(GUILayout.Button(Ask?"Точно?":R.Word,Ask?_sel:GUI.skin.button,GUILayout.Width(TestButton)))TestPress(R);}
      GUILayout.EndHorizontal();}}
  private void TestPress(TestRow R){
    // The first press only arms the row, and pressing a different sure row re-arms onto it; any
    // press that runs a command clears the armed line.
    if(R.Sure&&_testSure!=R.Line){_testSure=R.Line;return;}
    _testSure="";string Out;
    // A "con " prefix is cut off and the rest goes to the game console; everything else goes to
    // Commands.Run, and a null result shows as empty.
    if(R.Line.StartsWith("con ")){
      if(Console.instance==null)Out="Консолі гри нема.";
      else{Console.instance.TryRunCommand(R.Line.Substring(4),false,false);Out="Гра: "+R.Line.Substring(4);}}
    else Out=Commands.Run(R.Line);
    _testSaid="raven "+R.Line+"\n"+(Out??"");
    // Scrolls the answer view back to the top so the new output is visible.
    _testOut=Vector2.zero;}

  private void Track(){
    Player Me=Player.m_localPlayer;
    StoryQuests.Load();
    // With no pick yet, the first loaded quest is selected.
    if(_trackPick.Length==0&&StoryQuests.Quests.Count>0)_trackPick=StoryQuests.Quests[0].Id;
    StoryQuests.QuestDef Quest=StoryQuests.Find(_trackPick);
    GUILayout.BeginHorizontal();
    GUILayout.BeginVertical(GUILayout.Width(300f));
    GUILayout.Label("Квести",_head);
    _trackList=GUILayout.BeginScrollView(_trackList,GUILayout.Height(150f));
    if(StoryQuests.Quests.Count==0)GUILayout.Label("Жодного. Файли: assets/story/quests (вбудовані) або "+StoryQuests.Folder,_hint);
    foreach(StoryQuests.QuestDef One in StoryQuests.Quests){
      string State=StoryQuests.State(Me,One);
      string Title=One.Id+(One.Name.Length>0?" — "+One.Name:"")+"  ["+(State.Length>0?State:"не почато")+"]";
      if(GUILayout.Button(Title,One.Id==_trackPick?_sel:GUI.skin.button))_trackPick=One.Id;}
    GUILayout.EndScrollView();
    if(GUILayout.Button("Перечитати файли")){StoryFiles.ReloadAll();Note="Квестів: "+StoryQuests.Quests.Count+", проблем: "+StoryQuests.Errors.Count;}
    foreach(string Err in StoryQuests.Errors)GUILayout.Label("! "+Err,_warn);
    GUILayout.Space(8f);GUILayout.Label("Світ (спільне для всіх)",_head);
    foreach(string One in StoryWorld.All()){
      // Entries without a space are flags; otherwise the text before the first space is the key.
      // Removing "season winter" calls SetText("season", "").
      GUILayout.BeginHorizontal();GUILayout.Label(One);int Cut=One.IndexOf(' ');
      if(GUILayout.Button("прибрати",GUILayout.Width(80f))){if(Cut<0)StoryWorld.SetFlag(One,false);else StoryWorld.SetText(One.Substring(0,Cut),"");}
      GUILayout.EndHorizontal();}
    GUILayout.BeginHorizontal();
    _worldNew=GUILayout.TextField(_worldNew,40,GUILayout.Width(180f));
    // The name is checked only after the button is pressed; an unaccepted name stays in the field.
    if(GUILayout.Button("додати прапорець")&&Story.GoodName(_worldNew)){StoryWorld.SetFlag(_worldNew,true);_worldNew="";}
    GUILayout.EndHorizontal();
    // Wiping the world takes two presses, tracked by _confirmDelete holding "world".
    if(GUILayout.Button(_confirmDelete=="world"?"Точно стерти весь світовий сюжет?":"Стерти світовий сюжет"))
      {if(_confirmDelete=="world"){Note="Стерто ключів: "+StoryWorld.Clear();_confirmDelete="";}else _confirmDelete="world";}
    GUILayout.Space(8f);GUILayout.Label("Персонаж",_head);
    GUILayout.BeginHorizontal();
    GUILayout.Label("Живої гри: "+StoryTrackConds.Played(Me)/60+" хв"+(StoryTrackConds.Calm(Me)?" · зараз спокійно":" · НЕ спокійно: "+StoryTrackConds.WhyNotCalm(Me)));
    if(GUILayout.Button("+10 хв",GUILayout.Width(70f)))StoryTrackConds.AddMinutes(Me,10);
    GUILayout.EndHorizontal();
    GUILayout.BeginHorizontal();
    _raise=GUILayout.TextField(_raise,60,GUILayout.Width(180f));
    // The first word is the event name and the optional second word its argument; any further
    // words are ignored.
    if(GUILayout.Button("підняти подію")&&_raise.Trim().Length>0){string[]Bits=_raise.Trim().Split(' ');StoryBus.Raise(Bits[0],Bits.Length>1?Bits[1]:"",0);}
    GUILayout.EndHorizontal();
    GUILayout.Label("Напр.: use eirik_carving · heart_lit · scene_done raven_call",_hint);
    GUILayout.EndVertical();
    GUILayout.Space(12f);
    GUILayout.BeginVertical();
    // This early return closes the vertical and horizontal groups opened above to keep the layout
    // balanced.
    if(Quest==null){GUILayout.Label("Обери квест зліва.",_hint);GUILayout.EndVertical();GUILayout.EndHorizontal();return;}
    string QuestState=StoryQuests.State(Me,Quest),At=StoryQuests.At(Me,Quest);
    GUILayout.Label(Quest.Id+(Quest.Name.Length>0?" — "+Quest.Name:"")+" · "+Quest.From
      +(Quest.Server?" · сервера"+(StoryQuests.Leads(Me,Quest)?"":" · тебе ще не веде"):""),_head);
    GUILayout.Label("Стан: "+(QuestState.Length>0?QuestState:"не почато")+(At.Length>0?" · етап: "+At:"")
      +(Quest.StartsText.Length>0?" · почнеться сам, коли: "+Quest.StartsText+(Quest.Starts!=null&&StoryCond.All(Me,Quest.Starts)?" ✓":" ✗"):" · сам не почнеться"));
    GUILayout.BeginHorizontal();
    if(GUILayout.Button("Почати з початку"))StoryQuests.Start(Me,Quest);
    StoryQuests.StageDef Stage=Quest.Stage(At);
    // The disabled state is only visual, which is why the handlers below still test Stage for
    // null.
    GUI.enabled=Stage!=null&&QuestState=="active";
    if(GUILayout.Button("Пройти етап зараз")&&Stage!=null)StoryQuests.Jump(Me,Quest,Stage.Next);
    // A scene that is still playing is stopped first; scene_done is raised either way, so stages
    // waiting on it can advance.
    if (GUILayout.Button("Завершити сцену") && Stage != null && Stage.Scene.Length > 0) {
      if (StoryScenes.Playing == Stage.Scene) StoryScenes.Stop("автор завершив");
      StoryBus.Raise("scene_done", Stage.Scene, 0);
    }
    GUI.enabled=true;
    if(GUILayout.Button("Стерти для персонажа"))StoryQuests.Forget(Me,Quest);
    if(GUILayout.Button(_editKind==1?"До етапів":"Редагувати файл",GUILayout.Width(150f)))Edit(1,Quest.From);
    GUILayout.EndHorizontal();
    // The file editor replaces the stage list, and both open groups are closed before returning.
    if(_editKind==1){FileEditor();GUILayout.EndVertical();GUILayout.EndHorizontal();return;}
    _trackStages=GUILayout.BeginScrollView(_trackStages,GUILayout.Height(380f));
    foreach(StoryQuests.StageDef One in Quest.Stages){
      bool Now=One.Id==At&&QuestState=="active";
      GUILayout.BeginHorizontal();
      if(GUILayout.Button("→",GUILayout.Width(30f)))StoryQuests.Jump(Me,Quest,One.Id);
      GUILayout.Label((Now?"▶ ":"")+One.Id+" — "+One.Goal,Now?_head:GUI.skin.label);
      GUILayout.EndHorizontal();
      // Wait texts are cached per stage and the cache is cleared every half second, so Waits and
      // fork conditions run at most about twice a second instead of on every GUI pass.
      if(Time.time>=_waitsAt){_waits.Clear();_waitsAt=Time.time+.5f;}
      if(!_waits.TryGetValue(One,out string Wait)){
        Wait="   чекає: "+StoryQuests.Waits(Me,One)+" · далі: "+One.Next;
        foreach(StoryQuests.Fork Turn in One.Forks)Wait+="\n   розвилка: "+Turn.Text+(StoryCond.All(Me,Turn.When)?"  ✓":"");
        _waits[One]=Wait;}
      // The map and choice lines are added to the local copy after caching, so they are recomputed
      // on every pass while the cached text stays unchanged.
      if(One.MarkAt.Length>0)Wait+="\n   на мапі: "+One.MarkAt;
      string Chosen=One.Ways.Count>0?StoryQuests.Chosen(Me,StoryQuests.ChoiceOf(Quest,One)):"";
      if(One.Ways.Count>0)Wait+="\n   вибір «"+StoryQuests.ChoiceOf(Quest,One)+"»: "+(Chosen.Length>0?Chosen:"ще ні");
      GUILayout.Label(Wait,_hint);
      // Way buttons appear only for the current stage of an active quest.
      if(Now&&One.Ways.Count>0){
        GUILayout.BeginHorizontal();GUILayout.Label("   пройти шлях:",_hint,GUILayout.Width(110f));
        foreach(StoryQuests.StageDef Way in One.Ways)if(GUILayout.Button(Way.Id))StoryQuests.Choose(Me,Quest,One,Way);
        GUILayout.EndHorizontal();}}
    GUILayout.EndScrollView();
    GUILayout.Label("Що робила доріжка",_head);
    _trackLog=GUILayout.BeginScrollView(_trackLog,GUILayout.Height(130f));
    {for(int At2=StoryQuests.Recent.Count-1;At2>=0;At2--)GUILayout.Label(StoryQuests.Recent[At2],_hint);}
    GUILayout.EndScrollView();GUILayout.EndVertical();GUILayout.EndHorizontal();}
}
