// Stand-in for a MongoDB server (stubs/): an in-memory server speaking the MongoDB wire
// protocol for the MongoDB .NET driver, handing query, update and pipeline work to mingo
// and bson. Not a database: nothing is persisted.
'use strict';
const net = require('net');
const { serialize, deserialize, calculateObjectSize, EJSON, ObjectId, Long, BSONRegExp } = require('bson');
const mingo = require('mingo');

const portAt = process.argv.indexOf('--port'); // usage: node server.js [--port N]
const PORT = portAt > 0 ? Number(process.argv[portAt + 1]) : 27017;
const AGG = { processingMode: mingo.ProcessingMode.CLONE_INPUT }; // stages must not change stored docs

const dbs = new Map();     // db -> Map(collection -> array of docs; its .ids: Set of _id keys)
const cursors = new Map(); // cursor id -> { id, ns, docs, pos }
let lastCursorId = 0, lastRequestId = 0, lastConnectionId = 0;

const fail = (code, message) => { throw Object.assign(new Error(message), { code }); };
const errorOf = e => ({ code: typeof e.code === 'number' ? e.code : 2, errmsg: e.message }); // 2: BadValue
const isPlain = v => v?.constructor === Object;
const hasOps = d => Object.keys(d).some(k => k[0] === '$');
const idKey = v => EJSON.stringify({ v }, { relaxed: false });
// d with _id first: the given id, else d's own, else a new ObjectId.
const withId = (d, id = d._id === undefined ? new ObjectId() : d._id) => Object.assign({ _id: id }, d, { _id: id });

function coll(db, name, create) {
  const d = dbs.get(db) || (create ? dbs.set(db, new Map()).get(db) : new Map());
  if (create && !d.has(name)) d.set(name, Object.assign([], { ids: new Set() }));
  return d.get(name);
}

function find(db, name, filter, { projection, sort, skip, limit } = {}) {
  const cur = mingo.find(coll(db, name) || [], filter || {}, projection);
  return (sort ? cur.sort(sort) : cur).skip(skip || 0).limit(Math.abs(limit || 0) || Infinity).all();
}

// A new doc: doc changed by u (a replacement or an operator doc).
function applyUpdate(doc, u, query) {
  if (!hasOps(u)) return withId(u, doc._id);
  const next = deserialize(serialize(doc));
  mingo.update(next, u, undefined, query);
  return next;
}

// An upserted doc starts from the equality fields of the query.
function upsertDoc(q, u) {
  const fields = Object.entries(q || {}).filter(([k, v]) => k[0] !== '$' && !(isPlain(v) && hasOps(v)));
  const { _id, ...rest } = Object.fromEntries(fields), seed = _id === undefined ? {} : { _id };
  mingo.update(seed, { $set: rest }); // mingo refuses to $set an _id
  return withId(applyUpdate(seed, u), _id);
}

function insertUnique(ns, docs, d) {
  const key = idKey(d._id);
  if (docs.ids.has(key)) fail(11000, `E11000 duplicate key error collection: ${ns} index: _id_`);
  docs.ids.add(key);
  docs.push(d);
}

// Updates the docs matching q (only the first in sort order unless multi); upserts when none match.
function modify(db, name, q, u, { multi, upsert, sort }) {
  const docs = coll(db, name, true), r = { matched: 0, modified: 0 };
  if (multi) ({ matchedCount: r.matched, modifiedCount: r.modified } = mingo.updateMany(docs, q || {}, u));
  else for (const old of find(db, name, q, { sort, limit: 1 })) {
    const next = docs[docs.indexOf(old)] = applyUpdate(old, u, q);
    Object.assign(r, { matched: 1, modified: serialize(old).equals(serialize(next)) ? 0 : 1 });
  }
  if (!r.matched && upsert) insertUnique(`${db}.${name}`, docs, r.upserted = upsertDoc(q, u));
  return r;
}

function remove(docs = [], gone) {
  const set = new Set(gone);
  let kept = 0;
  for (const d of docs) if (!set.has(d)) docs[kept++] = d; else docs.ids.delete(idKey(d._id));
  docs.length = kept;
  return gone.length;
}

// Runs fn on each write, adding up the n it returns; an error stops an ordered batch.
function writes(cmd, items, fn, counts = {}) {
  const writeErrors = [];
  let n = 0;
  items.every((item, index) => {
    try { n += fn(item, index); return true; } catch (e) {
      writeErrors.push({ index, ...errorOf(e) });
      return cmd.ordered === false;
    }
  });
  return { n, ...counts, ...(writeErrors.length && { writeErrors }), ok: 1 };
}

// The next batch of cursor c, under maxBsonObjectSize; a drained cursor is forgotten (id 0).
function batch(c, size, key) {
  const docs = [];
  for (let bytes = 0; c.pos < c.docs.length && docs.length < size; docs.push(c.docs[c.pos++])) {
    if ((bytes += calculateObjectSize(c.docs[c.pos])) > 15e6 && docs.length) break;
  }
  if (c.pos >= c.docs.length) cursors.delete(c.id);
  return { cursor: { [key]: docs, id: Long.fromNumber(cursors.has(c.id) ? c.id : 0), ns: c.ns }, ok: 1 };
}

function openCursor(ns, docs, batchSize = 101, singleBatch = false) {
  const c = { id: ++lastCursorId, ns, docs, pos: 0 };
  if (!singleBatch) cursors.set(c.id, c);
  return batch(c, batchSize, 'firstBatch');
}

const hello = (db, cmd, conn) => ({
  helloOk: true, isWritablePrimary: true, ismaster: true, maxBsonObjectSize: 16777216,
  maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
  minWireVersion: 0, maxWireVersion: 17, connectionId: conn.id, ok: 1,
});

const commands = {
  hello, isMaster: hello, ismaster: hello,

  find: (db, cmd) => openCursor(`${db}.${cmd.find}`, find(db, cmd.find, cmd.filter, cmd),
    cmd.batchSize, cmd.singleBatch || cmd.limit < 0),
  getMore: (db, cmd) => batch(cursors.get(Number(cmd.getMore)) || fail(43, `cursor id ${cmd.getMore} not found`),
    cmd.batchSize || Infinity, 'nextBatch'),
  aggregate: (db, cmd) => openCursor(`${db}.${cmd.aggregate}`,
    mingo.aggregate(coll(db, cmd.aggregate) || [], cmd.pipeline, { ...AGG, collectionResolver: n => coll(db, n) || [] }),
    cmd.cursor?.batchSize),
  insert: (db, cmd) => writes(cmd, cmd.documents, d => (insertUnique(`${db}.${cmd.insert}`, coll(db, cmd.insert, true), withId(d)), 1)),
  delete: (db, cmd) => writes(cmd, cmd.deletes, s => remove(coll(db, cmd.delete), find(db, cmd.delete, s.q, s))),
  update(db, cmd) {
    const counts = { nModified: 0, upserted: [] };
    return writes(cmd, cmd.updates, (s, index) => {
      const { matched, modified, upserted } = modify(db, cmd.update, s.q, s.u, s);
      counts.nModified += modified;
      if (upserted) counts.upserted.push({ index, _id: upserted._id });
      return matched + (upserted ? 1 : 0);
    }, counts);
  },
};

function runCommand(conn, body) {
  const name = Object.keys(body)[0];
  try {
    if (!Object.hasOwn(commands, name)) fail(59, `no such command: ${name}`);
    return commands[name](body.$db || 'admin', body, conn);
  } catch (e) {
    return { ok: 0, ...errorOf(e) };
  }
}

// bson would turn the regex option "s" into the JS flag "g": RegExps are built here instead.
function jsRegex(v) {
  if (v instanceof BSONRegExp) return new RegExp(v.pattern, [...v.options].filter(f => 'imsu'.includes(f)).join(''));
  if (Array.isArray(v) || isPlain(v)) for (const k of Object.keys(v)) v[k] = jsRegex(v[k]);
  return v;
}
const docAt = (msg, at) => {
  const end = at + msg.readInt32LE(at);
  return [jsRegex(deserialize(msg.subarray(at, end), { bsonRegExp: true })), end];
};

// Answers OP_MSG (2013) with OP_MSG, and OP_QUERY (2004, only the handshake) with OP_REPLY (1).
function onMessage(conn, msg) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  let body = {}, prefix, doc;
  if (opCode === 2013) { // flags, sections (0: body, 1: document sequence), checksum?
    const flags = msg.readUInt32LE(16), end = msg.length - (flags & 1 ? 4 : 0), seqs = {};
    for (let at = 20; at < end;) {
      if (msg[at++] === 0) { [body, at] = docAt(msg, at); continue; }
      const stop = at + msg.readInt32LE(at), nul = msg.indexOf(0, at + 4), id = msg.toString('utf8', at + 4, nul);
      for (seqs[id] = [], at = nul + 1; at < stop; seqs[id].push(doc)) [doc, at] = docAt(msg, at);
    }
    Object.assign(body, seqs);
    if (flags & 2) return runCommand(conn, body); // moreToCome: no reply
    prefix = Buffer.alloc(5); // flags 0, section kind 0
  } else if (opCode === 2004) { // flags, "<db>.$cmd", skip, return, query
    const nameEnd = msg.indexOf(0, 20);
    body = { ...docAt(msg, nameEnd + 9)[0], $db: msg.toString('utf8', 20, nameEnd).split('.')[0] };
    prefix = Buffer.alloc(20); // OP_REPLY: flags, cursor id (int64), starting from, number returned
    prefix.writeInt32LE(1, 16);
  } else throw new Error(`unsupported opCode ${opCode}`);
  const reply = serialize(runCommand(conn, body)), header = Buffer.alloc(16);
  [16 + prefix.length + reply.length, ++lastRequestId, requestId, opCode === 2004 ? 1 : 2013].forEach((v, i) => header.writeInt32LE(v, 4 * i));
  conn.sock.write(Buffer.concat([header, prefix, reply]));
}

net.createServer(sock => {
  const conn = { id: ++lastConnectionId, sock };
  let chunks = [], have = 0;
  sock.on('error', e => console.error(e.message));
  sock.on('data', chunk => { // a message may come in pieces, or several in one chunk
    chunks.push(chunk); have += chunk.length;
    while (have >= 4 && have >= (chunks[0].length >= 4 ? chunks[0] : Buffer.concat(chunks)).readInt32LE(0)) {
      const all = Buffer.concat(chunks), len = all.readInt32LE(0);
      [chunks, have] = [[all.subarray(len)], have - len];
      try { onMessage(conn, all.subarray(0, len)); } catch (e) { return sock.destroy(e); }
    }
  });
}).listen(PORT, '127.0.0.1', () => console.log(`mongod stand-in listening on 127.0.0.1:${PORT}`));
