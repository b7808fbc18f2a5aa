// Shared by every page of the client. A page defines readyPromise with pageReady(names), which
// binds cefSharp_Common and the page's own objects; the client awaits readyPromise before each
// function it calls here (dialogs, navigation and window state).
'use strict';

function $(id) { return document.getElementById(id); }

function pageReady(...names) {
	return new Promise(resolve => {
		if (document.readyState === 'loading')
			document.addEventListener('DOMContentLoaded', resolve);
		else
			resolve();
	}).then(() => {
		document.body.insertAdjacentHTML('beforeend',
			'<div id="dialog" hidden><p id="dialogText"></p><p id="dialogButtons"></p></div>' +
			'<p id="status"></p><p id="navState"></p><p id="pageInfo"></p>');
		const query = new URLSearchParams(location.search);
		$('pageInfo').textContent = ['version', 'userid', 'siteid'].filter(k => query.get(k)).map(k => k + ': ' + query.get(k)).join(', ');
		return CefSharp.BindObjectAsync('cefSharp_Common', ...names);
	});
}

function say(text) { $('status').textContent = text; }

// Runs a page action once the page is ready; a refusal from the client is shown on the page and written to its log.
async function call(action) {
	try {
		await readyPromise;
		return await action();
	} catch (e) {
		const text = String(e && e.message || e);
		say(text);
		if (window.cefSharp_Common)
			cefSharp_Common.log(1, 'Page ' + location.pathname + ': ' + text);
	}
}

window.addEventListener('error', e => {
	if (window.cefSharp_Common)
		cefSharp_Common.report('Page ' + location.pathname + ': ' + e.message, true);
});

// The client's messages mark bold with &ob; &cb; and italics with &oi; &ci;.
function formatMessage(text) {
	const div = document.createElement('div');
	div.textContent = text;
	return div.innerHTML.replace(/&amp;ob;/g, '<b>').replace(/&amp;cb;/g, '</b>')
		.replace(/&amp;oi;/g, '<i>').replace(/&amp;ci;/g, '</i>').replace(/\n/g, '<br>');
}

let dialogResolve = null;

// Shows one dialog; buttons are [label, value] pairs; the cross answers 2 (DialogResult.Cancel).
function openDialog(message, buttons, showCross) {
	resolveElementDialog(null);
	$('dialogText').innerHTML = formatMessage(message);
	const box = $('dialogButtons');
	box.textContent = '';
	if (showCross)
		buttons = buttons.concat([['X', 2]]);
	for (const [label, value] of buttons) {
		const button = document.createElement('button');
		button.textContent = label;
		button.onclick = () => resolveElementDialog(value);
		box.appendChild(button);
	}
	$('dialog').hidden = false;
	return new Promise(resolve => dialogResolve = resolve);
}

function resolveElementDialog(value) {
	const resolve = dialogResolve;
	dialogResolve = null;
	$('dialog').hidden = true;
	if (resolve)
		resolve(value);
}

function alertAsync(message, includeOK, showCross) {
	return openDialog(message, includeOK ? [['OK', 1]] : [], showCross);
}

// buttons is a MessageBoxButtons value; the answer is a DialogResult value.
const messageBoxButtons = [
	[['OK', 1]],
	[['OK', 1], ['Cancel', 2]],
	[['Abort', 3], ['Retry', 4], ['Ignore', 5]],
	[['Yes', 6], ['No', 7], ['Cancel', 2]],
	[['Yes', 6], ['No', 7]],
	[['Retry', 4], ['Cancel', 2]],
];

function dialogAsync(message, buttons, showCross) {
	return openDialog(message, messageBoxButtons[buttons], showCross);
}

async function warnAsync(message) {
	return await openDialog(message, messageBoxButtons[1], false) === 1;
}

async function confirmAsync(query) {
	return await openDialog(query, messageBoxButtons[4], false) === 6;
}

async function passingMessageAsync(message) {
	say(message);
}

async function setNavigationStateAsync(state, percent, error) {
	$('navState').textContent = 'Cloud: ' + state + (percent === null ? '' : ' ' + percent + '%') + (error === null ? '' : ' - ' + error);
}

function setWindowState(state) {
	document.body.dataset.windowState = state;
}
