/*
 * A Unity component that shows a list of shows on a full-screen portrait display with a running
 * clock, and keeps the list current from a web server. Start restores cached records from
 * PlayerPrefs. Every frame, Update advances a polling state machine. Every ten seconds it fetches
 * a change stamp, and only when that stamp differs from the cached one does it download, save and
 * parse the full show records. The GetRequest coroutine hands its outcome back through the shared
 * webresult and webdata fields, which Update polls. Separately, FixedUpdate periodically slides
 * the content rectangle down and back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using UnityEngine.Networking;

public class main : MonoBehaviour
{
    /// <summary>
    /// One show record taken from a '^'-separated chunk; parse always leaves img null.
    /// </summary>
    private class oneshow
    {
        public int id;
        public string name;
        public int room;
        public DateTime firstdh;
        public uint repeat;
        public List<DateTime> excluded = new List<DateTime>();
        public byte[] img;
        public string ltext;
        public string stext;
        public string resa;
    };
    public Text debug;
    public TextMeshProUGUI hour;
    public RectTransform RC;
    private string[] roomname = new string[] { "", "STUDIO B", "STUDIO Z", "STUDIO O" };
    private int thetime;
    /// <summary>
    /// Offsets captured in Start, so FixedUpdate can shift the rectangle relative to its original
    /// placement.
    /// </summary>
    private Vector2 omin;
    private Vector2 omax;
    private float vpos;

    /// <summary>
    /// 0 while a request is pending, 1 on success with webdata stripped of its "*OKI*" prefix, -1
    /// on transport failure, -2 when the reply lacks that prefix.
    /// </summary>
    private int webresult;
    private string webdata;
    public GameObject template1;
    public GameObject template2;
    public string server = "https://schedule-server.example/schedule/schedule.php";
    private List<GameObject> rows = new List<GameObject>();
    /// <summary>
    /// Starting at 1 rather than 0 makes the first request wait ten seconds after Start sets
    /// lasttime.
    /// </summary>
    private int webphase = 1;

    private int stamp;
    private int lasttime;
    private string datas;
    private int rstamp;
    private int phase;
    private List<oneshow> shows;

    private void Start()
    {
        omax = new Vector2(RC.offsetMax.x, RC.offsetMax.y);
        omin = new Vector2(RC.offsetMin.x, RC.offsetMin.y);
        thetime = System.Environment.TickCount;
        Screen.SetResolution(2160, 3840, true);
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        lasttime = System.Environment.TickCount;
        // A missing key yields stamp 0 and an empty datas, so on first run no rows exist until a
        // download finishes.
        stamp = PlayerPrefs.GetInt("stamp", 0);
        datas = PlayerPrefs.GetString("datas");
        if (datas.Length > 0)
        {
            parse();
        }
    }

    /// <summary>
    /// Destroys the previous rows, then clones template1 for even indexes and template2 for odd
    /// ones. The rows start at template1's height and step 80 units down; for example, i=2 uses
    /// template1 at 160 below the start.
    /// </summary>
    private void fill()
    {
        float posy = template1.transform.position.y;
        int i;
        foreach (var row in rows) Destroy(row);
        rows.Clear();
        for (i = 0; i < shows.Count; i++)
        {
            GameObject template = ((i & 1) == 0) ? template1 : template2;
            GameObject rec = GameObject.Instantiate(template, template.transform.parent);
            rec.SetActive(true);
            rows.Add(rec);
            rec.transform.position = new Vector3(template.transform.position.x, posy, template.transform.position.z);
            rec.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = shows[i].name;
            rec.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = shows[i].firstdh.ToString("t");
            // The room number indexes roomname directly, and room 0 maps to an empty label.
            rec.transform.GetChild(2).GetComponent<TextMeshProUGUI>().text = roomname[shows[i].room];
            rec.transform.GetChild(3).GetComponent<TextMeshProUGUI>().text = shows[i].resa;

            posy -= 80f;
        }
    }

    /// <summary>
    /// Records are separated by "%%" and fields by '^'. Chunks with fewer than nine fields, such as
    /// an empty trailing one, are skipped. Failed number or date parses keep the defaults, 0 or
    /// DateTime.MinValue.
    /// </summary>
    private void parse()
    {
        shows = new List<oneshow>();
        string[] chunks = datas.Split(new string[] { "%%" }, System.StringSplitOptions.None);
        foreach (var chunk in chunks)
        {
            string[] p = chunk.Split('^');
            if (p.Length >= 9)
            {
                oneshow newOne = new oneshow();
                int.TryParse(p[0], out newOne.id);
                newOne.name = p[1];
                int.TryParse(p[2], out newOne.room);
                DateTime.TryParse(p[3], out newOne.firstdh);
                uint.TryParse(p[4], out newOne.repeat);
                // Excluded dates are ';'-separated, and any entry that does not parse as a date is
                // dropped.
                string[] excln = p[5].Split(';');
                foreach (var date in excln)
                {
                    DateTime ex;
                    if (DateTime.TryParse(date, out ex))
                    {
                        newOne.excluded.Add(ex);
                    }
                }
                newOne.ltext = p[6];
                newOne.stext = p[7];
                newOne.resa = p[8];
                newOne.img = null;
                shows.Add(newOne);
            }
        }
        fill();
    }

    /// <summary>
    /// Runs as a coroutine and only sets webresult and webdata; Update's waiting states react to
    /// them on later frames.
    /// </summary>
    IEnumerator GetRequest(string uri)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
        {
            // Request and wait for the desired page.
            yield return webRequest.SendWebRequest();

            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                webdata = webRequest.downloadHandler.text;
                if (webdata.Length >= 5 && webdata.Substring(0, 5) == "*OKI*")
                {
                    webresult = 1;
                    webdata = webdata.Substring(5);
                }
                else
                {
                    Debug.LogWarning(webRequest.downloadHandler.text);
                    webresult = -2;
                }
            }
            else
            {
                Debug.LogWarning("Can't get " + uri);
                webresult = -1;
            }
        }
    }

    /// <summary>
    /// States: 0 restarts the timer, 1 waits ten seconds, 2 and 3 fetch the stamp, 4 compares it, 5
    /// waits for the records, and 6 stores and shows them. Any failure falls back to 0, so the next
    /// attempt comes after another ten seconds.
    /// </summary>
    private void Update()
    {
        switch (webphase)
        {
            case 0:
                lasttime = System.Environment.TickCount;
                webphase++;
                break;
            case 1:
                if ((System.Environment.TickCount - lasttime) > 10000)
                {
                    webphase++;
                }
                break;
            case 2:
                webresult = 0;
                StartCoroutine(GetRequest(server + "?r=9$select%20value%20from%20prstamp$1"));
                webphase = 3;
                break;
            case 3:
                if (webresult == 1) webphase = 4;
                if (webresult < 0) webphase = 0;
                break;
            case 4:
                int.TryParse(webdata, out rstamp);
                if (stamp == rstamp)
                {
                    webphase = 0;
                }
                else
                {
                    webresult = 0;
                    StartCoroutine(GetRequest(server + "?r=9$select%20id,name,room,firstdateandhour,repeatnumber,excludedates,ltext,stext,resa%20from%20prshows$1"));
                    webphase = 5;
                }
                break;
            case 5:
                if (webresult == 1) webphase = 6;
                if (webresult < 0) webphase = 0;
                break;
            case 6:
                // Saving happens before the in-memory stamp changes. If saving throws, stamp stays
                // old and the download is repeated on the next cycle.
                try 
                {
                    PlayerPrefs.SetString("datas", webdata);
                    PlayerPrefs.SetInt("stamp", rstamp);
                    PlayerPrefs.Save();
                }
                catch(Exception)
                {
                    webphase = 0;
                    break;
                }
                stamp = rstamp;
                datas = webdata;
                webdata = "";
                webphase = 0;
                parse();
                break;
        }
        // The hour is unpadded while minutes and seconds take two digits, for example 9:05:07.
        hour.text = System.DateTime.Now.Hour.ToString() + ":" + System.DateTime.Now.Minute.ToString("D2") + ":" + System.DateTime.Now.Second.ToString("D2");
    }

    /// <summary>
    /// Waits 20 seconds, then moves the content down 100 units per fixed step for about five
    /// seconds, then back up 100 per step until vpos reaches 0. At a 0.02 s fixed step, that is
    /// roughly 250 steps, reaching about 25000.
    /// </summary>
    void FixedUpdate()
    {
        switch (phase)
        {
            case 0:
                if ((System.Environment.TickCount - thetime) > 20 * 1000)
                {
                    thetime = System.Environment.TickCount;
                    phase = 1;
                }
                break;
            case 1:
                vpos += 100;
                RC.offsetMin = new Vector2(omin.x, omin.y - vpos);
                RC.offsetMax = new Vector2(omax.x, omax.y - vpos);
                if ((System.Environment.TickCount - thetime) > 5 * 1000)
                {
                    thetime = System.Environment.TickCount;
                    phase = 2;
                }
                break;
            case 2:
                vpos -= 100;
                RC.offsetMin = new Vector2(omin.x, omin.y - vpos);
                RC.offsetMax = new Vector2(omax.x, omax.y - vpos);
                // Both directions move in equal steps of 100, so vpos lands exactly on 0 and the
                // original offsets are restored.
                if (vpos <= 0)
                {
                    thetime = System.Environment.TickCount;
                    phase = 0;
                }
                break;

        }
    }
}
