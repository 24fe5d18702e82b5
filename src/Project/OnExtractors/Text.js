return function (element) { return element.innerText; };
