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
