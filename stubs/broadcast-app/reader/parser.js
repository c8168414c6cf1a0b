// Stand-in for the ACL Scorezone score parser. Scorezone can't be reached here and the renderer
// stand-in runs no script, so it answers as for a page that has not loaded: the event and
// tournament from the path, no scores, and completed results never ready.
const DirectorScoreParser = {
  read(document, pathname) {
    const match = /\/my-events\/([^/]+)\/tournament\/([^/]+)/.exec(pathname) || [];
    return { eventId: match[1] || '', tournament: match[2] || '', message: 'Waiting for ACL Scorezone to load…' };
  },
  readCompleted(document, pathname, search) {
    return { ready: false };
  },
};
