// Browser tests on the started example site (example/start): Debian's Chromium driven by playwright-core.
const { test, before, after } = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const { chromium } = require("playwright-core");

const site = "http://127.0.0.1:8080";
const mailFolder = path.join(__dirname, "../../example/mail");
let browser;

before(async () => {
    browser = await chromium.launch({ executablePath: "/usr/bin/chromium", args: ["--headless", "--no-sandbox", "--disable-gpu",
        "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"] });
});
after(async () => { await browser.close(); });

async function page(user, file = "Default.aspx") {
    const context = await browser.newContext();
    const p = await context.newPage();
    await p.goto(`${site}/${file}?user=${user}`);
    return p;
}

async function ready(p) {
    await p.waitForFunction(() => window.$find && $find(document.querySelector(".GALVEVIK_MicroBlogHeader").id));
}

// Shares a new discussion and gives back its entry.
async function post(p, text) {
    await ready(p);
    await p.fill("textarea.GALVEVIK_MicroBlogHeaderTXT", text);
    await p.click("input.GALVEVIK_MicroBlogButton");
    const entry = p.locator(".GALVEVIK_MicroBlogEntry", { hasText: text }).first();
    await entry.waitFor();
    return entry;
}

// A list's rows as the client API's handler gives them.
async function rows(list, field, value) {
    const body = { actions: [{ id: 1, action: "query", list,
        viewXml: `<Where><Eq><FieldRef Name="${field}"/><Value Type="Integer">${value}</Value></Eq></Where>` }] };
    const answer = await fetch(`${site}/_vti_bin/client.svc/ProcessQuery?user=alice`, { method: "POST", body: JSON.stringify(body) });
    return (await answer.json())["1"];
}

function mailsTo(address) {
    return fs.readdirSync(mailFolder).map(f => fs.readFileSync(path.join(mailFolder, f), "utf8"))
        .filter(m => new RegExp("^To: .*" + address.replace(/\./g, "\\."), "m").test(m));
}

test("the board renders for a signed-in user", async () => {
    const html = await (await fetch(`${site}/Default.aspx?user=bob`)).text();
    assert.match(html, /<textarea[^>]*HeaderTXT/);
    assert.match(html, /140 left/);
    assert.match(html, /id="GALVEVIK_Notifier"/);
    assert.match(html, /\$create\(BELROREN\.Web\.UI\.WebControls\.MicroBlog/);
    assert.match(html, /class="GALVEVIK_MicroBlogHeaderText">&nbsp;GALVEVIK Micro Blog Plus/);
    assert.doesNotMatch(html, /GALVEVIK_MicroBlogHeaderText \{display: none/);
});

test("?generate=N makes N discussions with a reply each for a site administrator only", async () => {
    const generated = async () => (await rows("MicroBlog", "MB_Identifier_2", 2)).filter(r => r.Title === "test").length;
    const before = await generated();
    const refused = await (await fetch(`${site}/Default.aspx?user=bob&generate=2`)).text();
    assert.doesNotMatch(refused, /generated/);
    assert.equal(await generated(), before);
    const made = await (await fetch(`${site}/Default.aspx?user=alice&generate=2`)).text();
    assert.match(made, /2entries \(with subentries\) generated\. Totally 4/);
    assert.equal(await generated(), before + 4);
});

test("without an identifier only the setup hint shows, and a missing view gives the invalid-view text", async () => {
    const setup = await (await fetch(`${site}/Setup.aspx?user=bob`)).text();
    assert.match(setup, /about to create a unique identifier/);
    assert.doesNotMatch(setup, /HeaderTXT/);
    const badView = await (await fetch(`${site}/BadView.aspx?user=bob`)).text();
    assert.match(badView, /There is an invalid View defined/);
});

test("sharing a post shows it and mails the moderator and a notify-me user; an empty box posts nothing", async () => {
    const carol = await page("carol");
    await carol.waitForFunction(() => window.$find && $find(document.querySelector(".GALVEVIK_MicroBlogHeader").id));
    await carol.check("#GALVEVIK_Notifier");
    await carol.waitForTimeout(1000);

    const bob = await page("bob");
    const box = bob.locator("textarea.GALVEVIK_MicroBlogHeaderTXT");
    await bob.waitForFunction(() => window.$find && $find(document.querySelector(".GALVEVIK_MicroBlogHeader").id));
    const before = await bob.locator(".GALVEVIK_MicroBlogEntry").count();
    await box.fill("");
    await bob.click("input.GALVEVIK_MicroBlogButton");
    await bob.waitForTimeout(1000);
    assert.equal(await bob.locator(".GALVEVIK_MicroBlogEntry").count(), before);

    const text = "Hello from Bob " + Date.now();
    await box.fill(text);
    await box.press("End");
    assert.equal(await bob.locator("#CountdownMaster").innerText(), (140 - text.length) + " left");
    await bob.click("input.GALVEVIK_MicroBlogButton");
    await bob.locator(".GALVEVIK_MicroBlogEntry", { hasText: text }).first().waitFor();
    assert.match(await bob.locator(".GALVEVIK_MicroBlogEntry").first().innerText(), /Bob Brown/);

    assert.equal(mailsTo("moderator@example.com").filter(m => m.includes(text)).length, 1);
    assert.equal(mailsTo("carol@example.com").filter(m => m.includes(text) && m.includes("Subject: New Blog Post")).length, 1);
});

test("a reply by a second user shows under its discussion and mails the discussion's follower", async () => {
    const alice = await page("alice");
    const text = "Who joins the walk? " + Date.now();
    const discussion = await post(alice, text);
    await discussion.locator("a", { hasText: /^Like it$/ }).click();
    await discussion.locator(".GALVEVIK_FollowLine", { hasText: "You like this" }).waitFor();

    const bob = await page("bob");
    await ready(bob);
    const entry = bob.locator(".GALVEVIK_MicroBlogEntry", { hasText: text });
    const reply = async message => {
        await entry.locator("a", { hasText: "Send" }).click();
        await entry.locator("textarea.GALVEVIK_MicroBlogReplyTXT").fill(message);
        await entry.locator("input[value=Sub]").click();
        await entry.locator(".GALVEVIK_MicroBlogSubEntry", { hasText: message }).waitFor();
    };
    await reply("I do " + text);
    assert.match(await entry.locator(".GALVEVIK_MicroBlogSubEntry").innerText(), /Bob Brown/);
    assert.equal(await entry.locator("textarea.GALVEVIK_MicroBlogReplyTXT").count(), 0);
    assert.equal(mailsTo("alice@example.com").filter(m => m.includes("I do " + text) && m.includes("Subject: New Blog Post")).length, 1);

    await reply("Me too");
    await reply("And me");
    assert.equal((await entry.locator(".GALVEVIK_ReplyHeader").innerText()).trim(), "2 of 3 replies View all 3 replies");
    assert.match(await entry.locator(".GALVEVIK_MicroBlogSubEntry").first().innerText(), /Me too/);
    await entry.locator("a", { hasText: "View all 3 replies" }).click();
    assert.equal(await entry.locator(".GALVEVIK_MicroBlogSubEntry").count(), 3);
    await entry.locator("a", { hasText: "Recent replies only" }).click();
    assert.equal(await entry.locator(".GALVEVIK_MicroBlogSubEntry").count(), 2);
});

test("following and unfollowing changes the line and the follower row", async () => {
    const bob = await page("bob");
    const text = "Follow me " + Date.now();
    const mine = await post(bob, text);
    const id = Number(await mine.getAttribute("data-id"));
    await mine.locator("a", { hasText: /^Like it$/ }).click();
    await mine.locator(".GALVEVIK_FollowLine", { hasText: "You like this" }).waitFor();

    const carol = await page("carol");
    await ready(carol);
    const entry = carol.locator(".GALVEVIK_MicroBlogEntry", { hasText: text });
    assert.equal(await entry.locator(".GALVEVIK_FollowLine").innerText(), "1 others like this");
    await entry.locator("a", { hasText: "People who like it" }).click();
    assert.match(await entry.locator(".GALVEVIK_Followers").innerText(), /Bob Brown\s+Close/);
    await entry.locator("a", { hasText: /^Like it$/ }).click();
    await entry.locator(".GALVEVIK_FollowLine", { hasText: "You and 1 others like this" }).waitFor();
    assert.equal((await rows("MicroBlogFollowers", "MB_MasterBlogID", id)).length, 2);
    await entry.locator("a", { hasText: "Don't like it" }).click();
    await entry.locator("a", { hasText: /^Like it$/ }).waitFor();
    assert.equal(await entry.locator(".GALVEVIK_FollowLine").innerText(), "1 others like this");
    assert.deepEqual((await rows("MicroBlogFollowers", "MB_MasterBlogID", id)).map(r => r.MB_UserEmail), ["bob@example.com"]);
});

test("a vote moves the rating once per user", async () => {
    const alice = await page("alice");
    const text = "Rate me " + Date.now();
    const entry = await post(alice, text);
    const id = Number(await entry.getAttribute("data-id"));
    await entry.locator("a:has(img[alt=VoteUp])").click();
    await entry.locator("img[src$='vote_up_active.png']").waitFor();
    assert.equal(await entry.locator(".GALVEVIK_RatingSum").innerText(), "1");
    assert.equal(await entry.locator("a:has(img.GALVEVIK_Vote)").count(), 0);
    await alice.evaluate(id => $find(document.querySelector(".GALVEVIK_MicroBlogHeader").id).Vote(id, 1), id);

    const bob = await page("bob");
    await ready(bob);
    const seen = bob.locator(".GALVEVIK_MicroBlogEntry", { hasText: text });
    await seen.locator("a:has(img[alt=VoteDown])").click();
    await seen.locator("img[src$='vote_down_active.png']").waitFor();
    assert.equal(await seen.locator(".GALVEVIK_RatingSum").innerText(), "0");
    assert.equal((await rows("MicroBlogRating", "MB_BlogID", id)).length, 2);
});

test("with more than StartEntriesCount discussions the ShowMoreText link shows the next ones", async () => {
    const carol = await page("carol");
    for (let i = 0; i < 4; i++) await post(carol, `Discussion ${i} ${Date.now()}`);
    const entries = carol.locator(".GALVEVIK_Container > .GALVEVIK_MicroBlogEntry");
    assert.equal(await entries.count(), 3);
    await carol.click("a:has-text('Show more')");
    assert.equal(await entries.count(), 6);
    await carol.click("a:has-text('Recent Discussion')");
    assert.equal(await entries.count(), 3);
});

test("a chosen picture ends up in the saved message", async () => {
    const bob = await page("bob");
    await ready(bob);
    const png = Buffer.from("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==", "base64");
    await bob.setInputFiles("input[type=file]", { name: "dot.png", mimeType: "image/png", buffer: png });
    await bob.waitForFunction(() => document.querySelector("img[id$=imagePreview]").src.startsWith("data:image/png"));
    const text = "A picture " + Date.now();
    const entry = await post(bob, text);
    assert.equal(await entry.locator(".GALVEVIK_MicroBlogImage img[src^='data:image/png']").count(), 1);
    assert.match(await bob.locator("img[id$=imagePreview]").getAttribute("src"), /cam\.png$/);
    assert.equal(mailsTo("moderator@example.com").filter(m => m.includes(text + " (Message includes a picture)")).length, 1);
});
